/*
 * Runs a three-step installer window: a license page with a language picker, an options page for
 * the destination folder and shortcut choices, and a progress page that runs the install and then
 * offers to start the installed program. ShowStep is the one place that swaps the visible panel
 * and sets the Back, Next and Cancel state, and the currentStep it records decides what
 * BtnNext_Click does on each press. UpdateUITexts pulls every caption from SetupI18n and runs
 * again whenever the language combo changes, so captions follow the language without rebuilding
 * controls. The install itself runs on a worker thread through InstallerLogic.PerformInstall,
 * which reports progress back to the window through Invoke.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace EvnoBex
{
    /// <summary>
    /// Keeps every wizard control in a field so the step handlers and UpdateUITexts can reach them
    /// after InitializeComponent has built them.
    /// </summary>
    public class WizardForm : Form
    {
        // Main wizard panels
        private Panel panelLicense;
        /// <summary>
        /// The three step panels share the same bounds below the header, so only the one ShowStep
        /// marks visible can be seen.
        /// </summary>
        private Panel panelOptions;
        private Panel panelInstall;

        // Step 1: License & Language
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Label lblIntro;
        private Label lblLang;
        private ComboBox cboLang;
        private TextBox txtLicense;
        private RadioButton rdoAccept;
        private RadioButton rdoDecline;

        // Step 2: Options & Destination
        private Label lblDest;
        private TextBox txtPath;
        private Button btnBrowse;
        private Label lblOpts;
        private CheckBox chkAutoStart;
        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkLaunch;

        // Step 3: Progress & Finish
        private ProgressBar progressBar;
        private Label lblStatus;
        private Label lblFinishedHeader;
        private Label lblFinishedDesc;
        private CheckBox chkLaunchFinish;

        // Actions
        private Button btnBack;
        private Button btnNext;
        private Button btnCancel;

        /// <summary>
        /// Holds 1, 2 or 3. ShowStep sets it, and the Back handler, BtnNext_Click and UpdateUITexts
        /// read it; UpdateUITexts uses it to pick the Next caption.
        /// </summary>
        private int currentStep = 1;

        public WizardForm()
        {
            // InitializeComponent must run first, because UpdateUITexts reads the labels and
            // buttons it creates.
            InitializeComponent();
            UpdateUITexts();
            // Starting on step 1 leaves Next disabled, because Decline is checked by default.
            ShowStep(1);
        }

        /// <summary>
        /// The header and the bottom button bar are docked. The step panels are placed at fixed
        /// coordinates starting at y=75, just under the 75-pixel header, so changing the header
        /// height means moving all three panels.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(620, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(245, 247, 250);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Header Panel
            Panel panelHeader = new Panel { Dock = DockStyle.Top, Height = 75, BackColor = Color.FromArgb(26, 35, 126) };
            lblHeaderTitle = new Label { Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(20, 14), AutoSize = true };
            lblHeaderSubtitle = new Label { Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(200, 215, 255), Location = new Point(20, 42), AutoSize = true };
            panelHeader.Controls.Add(lblHeaderTitle);
            panelHeader.Controls.Add(lblHeaderSubtitle);
            this.Controls.Add(panelHeader);

            // Bottom buttons panel
            Panel panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 55, BackColor = Color.FromArgb(235, 238, 242) };
            btnBack = new Button { Location = new Point(280, 12), Width = 95, Height = 30, Enabled = false };
            btnBack.Click += (s, e) => { if (currentStep > 1) ShowStep(currentStep - 1); };
            btnNext = new Button { Location = new Point(385, 12), Width = 100, Height = 30, BackColor = Color.FromArgb(26, 115, 232), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnNext.Click += BtnNext_Click;
            btnCancel = new Button { Location = new Point(495, 12), Width = 95, Height = 30 };
            btnCancel.Click += (s, e) => this.Close();
            panelBottom.Controls.Add(btnBack);
            panelBottom.Controls.Add(btnNext);
            panelBottom.Controls.Add(btnCancel);
            this.Controls.Add(panelBottom);

            InitStep1License();
            InitStep2Options();
            InitStep3Install();
        }

        /// <summary>
        /// Builds the license page. The combo is set to match SetupI18n.CurrentLanguage: "fr"
        /// selects index 0 and any other value selects English.
        /// </summary>
        private void InitStep1License()
        {
            // Step 1: License Screen
            panelLicense = new Panel { Location = new Point(0, 75), Size = new Size(605, 370), Visible = false };
            lblIntro = new Label { Location = new Point(25, 15), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            panelLicense.Controls.Add(lblIntro);
            lblLang = new Label { Location = new Point(380, 15), AutoSize = true, Font = new Font("Segoe UI", 8.5F) };
            panelLicense.Controls.Add(lblLang);
            cboLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(495, 11), Width = 85 };
            cboLang.Items.Add("Français");
            cboLang.Items.Add("English");
            // The index is set before the SelectedIndexChanged handler is attached, so building
            // the form does not call SetLanguage or UpdateUITexts while the step 2 and 3 controls
            // do not exist yet.
            cboLang.SelectedIndex = SetupI18n.CurrentLanguage == "fr" ? 0 : 1;
            cboLang.SelectedIndexChanged += (s, e) => {
                // Index 0 means French, so this mapping must match the order of the Items added
                // above. UpdateUITexts then relabels every control, including the license text.
                SetupI18n.SetLanguage(cboLang.SelectedIndex == 0 ? "fr" : "en");
                UpdateUITexts();
            };
            panelLicense.Controls.Add(cboLang);

            txtLicense = new TextBox { 
                Location = new Point(25, 40), 
                Size = new Size(555, 230), 
                Multiline = true, 
                ReadOnly = true, 
                ScrollBars = ScrollBars.Vertical, 
                BackColor = Color.White,
                Font = new Font("Consolas", 8.25F)
            };
            // Filled here for the first display. UpdateUITexts replaces the text whenever the
            // language changes.
            txtLicense.Text = GetLicenseText(SetupI18n.CurrentLanguage);
            panelLicense.Controls.Add(txtLicense);

            rdoAccept = new RadioButton { Location = new Point(25, 280), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // Next is enabled only while Accept is checked. Selecting either button fires
            // CheckedChanged, and both handlers recompute from rdoAccept alone.
            rdoAccept.CheckedChanged += (s, e) => { btnNext.Enabled = rdoAccept.Checked; };
            // Decline starts checked, so the user must pick Accept before Next works.
            rdoDecline = new RadioButton { Checked = true, Location = new Point(25, 305), AutoSize = true };
            rdoDecline.CheckedChanged += (s, e) => { btnNext.Enabled = rdoAccept.Checked; };
            panelLicense.Controls.Add(rdoAccept);
            panelLicense.Controls.Add(rdoDecline);
            this.Controls.Add(panelLicense);
        }

        /// <summary>
        /// Returns the full license text. Only the exact value "fr" gives French; any other value,
        /// including null, gives English.
        /// </summary>
        private string GetLicenseText(string lang)
        {
            if (lang == "fr")
            {
                // Lines are joined with CRLF so that the multiline TextBox shows each one on its
                // own line.
                return "CONTRAT DE LICENCE UTILISATEUR FINAL (CLUF)\r\n" +
                    "POUR QUASATRO - WEB DOWNLOAD MANAGER\r\n\r\n" +
                    "IMPORTANT : VEUILLEZ LIRE ATTENTIVEMENT LES TERMES ET CONDITIONS SUIVANTS AVANT D'INSTALLER, DE COPIER OU D'UTILISER LE LOGICIEL QUASATRO (WEB DOWNLOAD MANAGER).\r\n\r\n" +
                    "1. OBJET ET NATURE DU LOGICIEL\r\n" +
                    "Le présent logiciel QUASATRO (Web Download Manager) est un logiciel propriétaire protégé par les lois internationales sur le droit d'auteur, la propriété intellectuelle et les traités applicables.\r\n" +
                    "Tous les droits, titres et intérêts relatifs à QUASATRO (incluant sans limitation le code source, les binaires, les algorithmes, les interfaces, logos et documentations) sont et demeurent la propriété exclusive de QUASATRO Project et de ses ayants droit.\r\n\r\n" +
                    "2. CONCESSION DE LICENCE\r\n" +
                    "Sous réserve du respect des termes du présent contrat et de l'activation d'une licence ou d'une période d'essai valide :\r\n" +
                    "- Une licence personnelle, non exclusive, non transférable et révocable vous est accordée pour installer et exécuter le logiciel sur vos appareils autorisés.\r\n" +
                    "- L'utilisation des fonctionnalités de téléchargement et de capture vidéo requiert une licence active liée à votre compte ou à une clé d'activation.\r\n\r\n" +
                    "3. RESTRICTIONS\r\n" +
                    "Il vous est expressément interdit de :\r\n" +
                    "- Décompiler, désassembler, rétro-concevoir (reverse engineering) ou tenter d'obtenir le code source du logiciel ;\r\n" +
                    "- Modifier, adapter, traduire, louer, prêter, revendre ou redistribuer le logiciel ou ses composants sans accord écrit préalable ;\r\n" +
                    "- Contourner ou neutraliser les mécanismes de protection, de vérification de licence ou de contrôle d'accès au serveur de licences ;\r\n" +
                    "- Partager ou distribuer publiquement des clés de licence au-delà des quotas autorisés par votre formule.\r\n\r\n" +
                    "4. UTILISATION CONFORME ET RESPONSABILITÉ\r\n" +
                    "QUASATRO est un outil de gestion et d'accélération de téléchargements conçu pour un usage personnel et légal. Vous vous engagez à respecter les droits de propriété intellectuelle, les conditions d'utilisation des plateformes et sites web tiers, ainsi que les lois en vigueur lors du téléchargement de médias. QUASATRO Project décline toute responsabilité quant à l'usage des contenus téléchargés par l'utilisateur.\r\n\r\n" +
                    "5. MISES À JOUR ET VÉRIFICATION DE LICENCE\r\n" +
                    "Le logiciel communique périodiquement avec les serveurs sécurisés de QUASATRO (https://support.example) afin de vérifier la validité de votre licence, l'état de votre abonnement et vous faire bénéficier des dernières mises à jour de fonctionnalités et de sécurité.\r\n\r\n" +
                    "6. LIMITATION DE RESPONSABILITÉ\r\n" +
                    "LE LOGICIEL EST FOURNI « EN L'ÉTAT » DANS LES LIMITES AUTORISÉES PAR LA LOI. EN AUCUN CAS QUASATRO PROJECT NE SAURAIT ÊTRE TENU RESPONSABLE DES DOMMAGES DIRECTS OU INDIRECTS RÉSULTANT DE L'UTILISATION DU LOGICIEL.\r\n\r\n" +
                    "Pour toute question ou gestion de votre licence :\r\n" +
                    "Site officiel & support : https://support.example";
            }
            else
            {
                // Holds the same six numbered sections as the French text, in the same order.
                return "END USER LICENSE AGREEMENT (EULA)\r\n" +
                    "FOR QUASATRO - WEB DOWNLOAD MANAGER\r\n\r\n" +
                    "IMPORTANT: PLEASE READ THE FOLLOWING TERMS AND CONDITIONS CAREFULLY BEFORE INSTALLING, COPYING, OR USING QUASATRO (WEB DOWNLOAD MANAGER).\r\n\r\n" +
                    "1. NATURE AND OWNERSHIP OF THE SOFTWARE\r\n" +
                    "QUASATRO (Web Download Manager) is proprietary commercial software protected by copyright laws, international treaties, and applicable intellectual property laws.\r\n" +
                    "All title, copyrights, and intellectual property rights in and to the software (including but not limited to source code, binary executables, algorithms, user interface, logos, and documentation) are owned exclusively by QUASATRO Project.\r\n\r\n" +
                    "2. GRANT OF LICENSE\r\n" +
                    "Subject to the terms of this Agreement and the activation of a valid license key or trial period:\r\n" +
                    "- You are granted a personal, non-exclusive, non-transferable, revocable license to install and use QUASATRO on authorized devices.\r\n" +
                    "- Video capture and download acceleration features require an active license tied to your account or device.\r\n\r\n" +
                    "3. RESTRICTIONS\r\n" +
                    "You expressly agree NOT to:\r\n" +
                    "- Decompile, reverse engineer, disassemble, or attempt to derive the source code of the software;\r\n" +
                    "- Modify, adapt, translate, rent, lease, loan, sell, resell, or distribute the software or any portion thereof without prior written permission;\r\n" +
                    "- Circumvent, tamper with, or bypass license validation or security mechanisms communicating with the license server;\r\n" +
                    "- Publicly share or distribute license credentials beyond authorized limits.\r\n\r\n" +
                    "4. LAWFUL USE AND DISCLAIMER\r\n" +
                    "QUASATRO is designed for lawful personal download management. You agree to respect third-party copyrights, terms of service, and applicable laws when downloading media. QUASATRO Project disclaims any liability for unauthorized or illegal content accessed using the software.\r\n\r\n" +
                    "5. ONLINE VERIFICATION & UPDATES\r\n" +
                    "The software periodically contacts QUASATRO secure servers (https://support.example) to verify license status, maintain active subscriptions, and deliver updates and security improvements.\r\n\r\n" +
                    "6. LIMITATION OF LIABILITY\r\n" +
                    "THE SOFTWARE IS PROVIDED \"AS IS\" WITHOUT WARRANTY OF ANY KIND. IN NO EVENT SHALL QUASATRO PROJECT BE LIABLE FOR ANY DAMAGES ARISING OUT OF THE USE OR INABILITY TO USE THE SOFTWARE.\r\n\r\n" +
                    "For licensing, support, and inquiries:\r\n" +
                    "Official Website & Support: https://support.example";
            }
        }

        /// <summary>
        /// Builds the options page. The destination starts as
        /// InstallerLogic.GetDefaultInstallDir(), and both typing and Browse write to the same
        /// TextBox, which is read only when Install is pressed.
        /// </summary>
        private void InitStep2Options()
        {
            // Step 2: Options Screen
            panelOptions = new Panel { Location = new Point(0, 75), Size = new Size(605, 370), Visible = false };
            lblDest = new Label { Location = new Point(25, 20), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            panelOptions.Controls.Add(lblDest);
            txtPath = new TextBox { Text = InstallerLogic.GetDefaultInstallDir(), Location = new Point(25, 45), Width = 430 };
            panelOptions.Controls.Add(txtPath);
            btnBrowse = new Button { Location = new Point(465, 43), Width = 115, Height = 26 };
            btnBrowse.Click += (s, e) => {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                    // The dialog opens at whatever path is typed now. The TextBox changes only on
                    // OK, so cancelling the dialog keeps the typed path.
                    fbd.SelectedPath = txtPath.Text;
                    if (fbd.ShowDialog() == DialogResult.OK) {
                        txtPath.Text = fbd.SelectedPath;
                    }
                }
            };
            panelOptions.Controls.Add(btnBrowse);

            lblOpts = new Label { Location = new Point(25, 95), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            panelOptions.Controls.Add(lblOpts);
            // All four options start checked. The auto-start box is drawn bold and colored so it
            // stands out from the shortcut options.
            chkAutoStart = new CheckBox { Checked = true, Location = new Point(25, 125), AutoSize = true, ForeColor = Color.FromArgb(20, 80, 160), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            panelOptions.Controls.Add(chkAutoStart);
            chkDesktop = new CheckBox { Checked = true, Location = new Point(25, 160), AutoSize = true };
            panelOptions.Controls.Add(chkDesktop);
            chkStartMenu = new CheckBox { Checked = true, Location = new Point(25, 190), AutoSize = true };
            panelOptions.Controls.Add(chkStartMenu);
            // This value goes to the install and also becomes the starting state of the launch
            // checkbox on the finish page.
            chkLaunch = new CheckBox { Checked = true, Location = new Point(25, 220), AutoSize = true };
            panelOptions.Controls.Add(chkLaunch);

            this.Controls.Add(panelOptions);
        }

        /// <summary>
        /// Builds the progress and finish page. The same two header labels first show the
        /// installing texts, and BtnNext_Click overwrites them after a successful install.
        /// </summary>
        private void InitStep3Install()
        {
            // Step 3: Install & Finish Screen
            panelInstall = new Panel { Location = new Point(0, 75), Size = new Size(605, 370), Visible = false };
            lblFinishedHeader = new Label { Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(25, 30), AutoSize = true };
            panelInstall.Controls.Add(lblFinishedHeader);
            lblFinishedDesc = new Label { Location = new Point(25, 60), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80) };
            panelInstall.Controls.Add(lblFinishedDesc);
            lblStatus = new Label { Location = new Point(25, 120), Width = 555, ForeColor = Color.FromArgb(70, 70, 70) };
            panelInstall.Controls.Add(lblStatus);
            // The 0 to 100 range matches the clamping done on each progress report in
            // BtnNext_Click.
            progressBar = new ProgressBar { Location = new Point(25, 145), Width = 555, Height = 24, Minimum = 0, Maximum = 100, Value = 0 };
            panelInstall.Controls.Add(progressBar);
            // Hidden while installing. It is shown only once the install has succeeded.
            chkLaunchFinish = new CheckBox { Location = new Point(25, 185), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(26, 35, 126), Visible = false };
            panelInstall.Controls.Add(chkLaunchFinish);

            this.Controls.Add(panelInstall);
        }

        /// <summary>
        /// Reapplies every caption for the current language, across all three pages, whichever one
        /// is visible. It runs from the constructor and from the language combo.
        /// </summary>
        public void UpdateUITexts()
        {
            Text = SetupI18n.Get("TITLE_WINDOW");
            lblHeaderTitle.Text = SetupI18n.Get("HEADER_TITLE");
            lblHeaderSubtitle.Text = SetupI18n.Get("HEADER_SUBTITLE");

            lblIntro.Text = SetupI18n.Get("STEP1_INTRO");
            lblLang.Text = SetupI18n.Get("LBL_LANG");
            rdoAccept.Text = SetupI18n.Get("STEP1_ACCEPT");
            rdoDecline.Text = SetupI18n.Get("STEP1_DECLINE");
            // The license follows the language through GetLicenseText rather than through a
            // SetupI18n key.
            if (txtLicense != null) txtLicense.Text = GetLicenseText(SetupI18n.CurrentLanguage);

            lblDest.Text = SetupI18n.Get("STEP2_DEST");
            btnBrowse.Text = SetupI18n.Get("STEP2_BROWSE");
            lblOpts.Text = SetupI18n.Get("STEP2_OPTIONS");
            chkAutoStart.Text = SetupI18n.Get("STEP2_AUTOSTART");
            chkDesktop.Text = SetupI18n.Get("STEP2_DESKTOP");
            chkStartMenu.Text = SetupI18n.Get("STEP2_STARTMENU");
            chkLaunch.Text = SetupI18n.Get("STEP2_LAUNCH");

            // The step 3 header starts with the in-progress wording. BtnNext_Click swaps in the
            // finished wording only after success.
            lblFinishedHeader.Text = SetupI18n.Get("STEP3_INSTALLING");
            lblFinishedDesc.Text = SetupI18n.Get("STEP3_WAIT");
            // This status text is a fixed literal rather than a SetupI18n lookup, so it stays the
            // same in both languages.
            lblStatus.Text = "Initialisation...";
            // The launch caption is chosen here instead of through SetupI18n: French when the
            // language is "fr", English otherwise.
            if (chkLaunchFinish != null) chkLaunchFinish.Text = SetupI18n.CurrentLanguage == "fr" ? "Lancer QUASATRO maintenant" : "Launch QUASATRO now";

            btnBack.Text = SetupI18n.Get("BTN_BACK");
            btnCancel.Text = SetupI18n.Get("BTN_CANCEL");
            // The caption depends on the step: Next on step 1, Install on step 2, and Finish on
            // any other value.
            if (currentStep == 1) btnNext.Text = SetupI18n.Get("BTN_NEXT");
            else if (currentStep == 2) btnNext.Text = SetupI18n.Get("BTN_INSTALL");
            else btnNext.Text = SetupI18n.Get("BTN_FINISH");
        }

        /// <summary>
        /// Switches to a step by setting currentStep, showing exactly one panel for step 1, 2 or 3
        /// and setting the buttons to match. Any other value hides all three panels and leaves the
        /// buttons as they were.
        /// </summary>
        private void ShowStep(int step)
        {
            currentStep = step;
            panelLicense.Visible = step == 1;
            panelOptions.Visible = step == 2;
            panelInstall.Visible = step == 3;

            if (step == 1)
            {
                btnBack.Enabled = false;
                btnNext.Text = SetupI18n.Get("BTN_NEXT");
                // Going Back to step 1 keeps the earlier choice, so Next stays enabled if Accept
                // is still checked.
                btnNext.Enabled = rdoAccept.Checked;
                btnCancel.Visible = true;
            }
            else if (step == 2)
            {
                btnBack.Enabled = true;
                btnNext.Text = SetupI18n.Get("BTN_INSTALL");
                // Next is always enabled on step 2. An empty path is caught in BtnNext_Click
                // instead.
                btnNext.Enabled = true;
                btnCancel.Visible = true;
            }
            else if (step == 3)
            {
                // During the install, Back and Next are disabled and Cancel is hidden.
                // BtnNext_Click enables Next again once the install has succeeded.
                btnBack.Enabled = false;
                btnNext.Enabled = false;
                btnNext.Text = SetupI18n.Get("BTN_FINISH");
                btnCancel.Visible = false;
            }
        }

        /// <summary>
        /// Acts on Next, Install or Finish, depending on currentStep. It is async void so the
        /// install can be awaited on a worker task while the window keeps processing messages.
        /// ShowStep(3) disables Next first, so the install cannot be started twice.
        /// </summary>
        private async void BtnNext_Click(object sender, EventArgs e)
        {
            if (currentStep == 1)
            {
                ShowStep(2);
            }
            else if (currentStep == 2)
            {
                // Only emptiness after trimming is checked. For example, "   " shows the warning
                // and keeps the user on step 2.
                string path = txtPath.Text.Trim();
                if (string.IsNullOrEmpty(path))
                {
                    MessageBox.Show(SetupI18n.Get("ERR_PATH"), SetupI18n.Get("ERR_TITLE_WARN"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Moving to step 3 disables Back and Next and hides Cancel before the long-running
                // work starts.
                ShowStep(3);

                // The checkbox states and the language are copied into locals on the UI thread,
                // because the worker lambda below must not read WinForms controls directly.
                bool autoStart = chkAutoStart.Checked;
                bool desk = chkDesktop.Checked;
                bool startMenu = chkStartMenu.Checked;
                bool launch = chkLaunch.Checked;
                string chosenLang = SetupI18n.CurrentLanguage;
                // Set inside the worker if PerformInstall throws, and checked after the await,
                // which resumes once the task has finished.
                bool failed = false;

                await System.Threading.Tasks.Task.Run(() => {
                    try
                    {
                        // The progress callback runs on the worker thread, so each report goes
                        // through Invoke, which blocks the worker until the UI has applied it.
                        InstallerLogic.PerformInstall(path, desk, startMenu, autoStart, launch, chosenLang, (pct, status) => {
                            Invoke(new Action(() => {
                                // pct is clamped into the bar's range because setting Value
                                // outside Minimum to Maximum throws. For example, 120 shows as 100
                                // and -5 as 0.
                                progressBar.Value = Math.Min(progressBar.Maximum, Math.Max(progressBar.Minimum, pct));
                                lblStatus.Text = status;
                            }));
                        });
                    }
                    catch (Exception ex)
                    {
                        // The message box is shown on the UI thread. Cancel becomes visible again
                        // because step 3 hid it, and stays the only way out: Finish stays disabled.
                        failed = true;
                        Invoke(new Action(() => {
                            MessageBox.Show(SetupI18n.Get("ERR_INSTALL_MSG") + ex.Message, SetupI18n.Get("ERR_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            btnCancel.Visible = true;
                        }));
                    }
                });
                // On failure the finished texts below are not applied, so the page keeps its
                // in-progress header and the last status reported.
                if (failed) return;

                lblFinishedHeader.Text = SetupI18n.Get("STEP3_FINISHED_HEADER");
                lblFinishedDesc.Text = SetupI18n.Get("STEP3_FINISHED_DESC");
                // The status wording differs when auto-start was chosen on step 2.
                lblStatus.Text = autoStart ? SetupI18n.Get("STEP3_STATUS_AUTOSTART") : SetupI18n.Get("STEP3_STATUS_COMPLETE");

                if (chkLaunchFinish != null)
                {
                    chkLaunchFinish.Visible = true;
                    // The finish-page checkbox starts from the launch option picked on step 2, and
                    // the user can still change it before pressing Finish.
                    chkLaunchFinish.Checked = chkLaunch.Checked;
                }
                // With the caption already set to Finish by ShowStep(3), enabling Next lets the
                // next click reach the step 3 branch below.
                btnNext.Enabled = true;
                btnNext.Focus();
            }
            else if (currentStep == 3)
            {
                // Reads the same TextBox again. It sits on the hidden step 2 panel, so it still
                // holds the path used for the install.
                string path = txtPath.Text.Trim();
                if (chkLaunchFinish != null && chkLaunchFinish.Checked)
                {
                    try {
                        // The executable is looked for directly in the chosen folder first, then
                        // in a QUASATRO subfolder under it. If neither exists, nothing is started.
                        string exe = Path.Combine(path, "QUASATRO.exe");
                        if (!File.Exists(exe))
                        {
                            string fallback = Path.Combine(path, "QUASATRO", "QUASATRO.exe");
                            if (File.Exists(fallback)) exe = fallback;
                        }
                        if (File.Exists(exe))
                        {
                            // The working directory is set to the executable's own folder, and
                            // UseShellExecute has the shell start it.
                            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true };
                            Process.Start(psi);
                        }
                    } catch { }
                }
                // The wizard closes whether or not a program was started. Any error from finding
                // or starting it is caught by the empty catch above, so closing still happens.
                Close();
            }
        }
    }
}

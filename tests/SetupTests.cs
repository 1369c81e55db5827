/*
 * Checks the install both directly and through the wizard, each test inside its own Sandbox.
 * InstallerLogicTests calls PerformInstall and inspects files, shortcut headers and registry
 * values. WizardTests shows a real WizardForm, reaches its private controls through reflection and
 * pumps messages while the background install reports back. The attribute below turns off parallel
 * runs, as all tests share the same per-user keys and folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoBex.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Sandbox and Dispose
    /// runs after it.
    /// </summary>
    public class InstallerLogicTests : IDisposable
    {
        readonly Sandbox sandbox = new Sandbox();

        [Fact]
        public void InstallWithEveryOptionExtractsTheAppAndWritesShortcutsAndKeys()
        {
            int last = -1;
            // Every option is on; the callback keeps only the last percent, which must end at 100.
            InstallerLogic.PerformInstall(sandbox.InstallDir, true, true, true, true, "en", (pct, status) => last = pct);

            string exe = Path.Combine(sandbox.InstallDir, "QUASATRO.exe");
            Assert.True(File.Exists(exe));
            Assert.True(File.Exists(Path.Combine(sandbox.InstallDir, "Uninstaller.exe")));
            foreach (string lnk in new[] { sandbox.DesktopShortcut, Path.Combine(sandbox.StartMenuDir, "QUASATRO.lnk") })
            {
                byte[] bytes = File.ReadAllBytes(lnk);
                // CreateShortcut writes the header size 0x4C as the file's first little-endian
                // int.
                Assert.Equal(0x4C, BitConverter.ToInt32(bytes, 0));
                // The target plus NUL was written in Encoding.Default, so decoding the whole file
                // the same way finds it among the binary bytes.
                Assert.Contains(exe + "\0", Encoding.Default.GetString(bytes));
            }
            Assert.Equal("\"" + exe + "\"", Sandbox.Value(Sandbox.RunKey, "QUASATRO"));
            Assert.Equal(sandbox.InstallDir, Sandbox.Value(Sandbox.UninstallKey, "InstallLocation"));
            Assert.Equal("\"" + Path.Combine(sandbox.InstallDir, "Uninstaller.exe") + "\"", Sandbox.Value(Sandbox.UninstallKey, "UninstallString"));
            Assert.Equal(100, last);
        }

        public void Dispose() => sandbox.Dispose();
    }

    /// <summary>
    /// Drives a shown wizard through its own buttons, on a WinForms synchronization context so
    /// that the install's continuation comes back to this thread.
    /// </summary>
    public class WizardTests : IDisposable
    {
        readonly Sandbox sandbox = new Sandbox();
        readonly WizardForm wizard;

        public WizardTests()
        {
            // Posted continuations then run only when this thread pumps messages, which Install
            // does with Application.DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // CurrentLanguage is static and outlives each test, so it is set to French before the
            // form is built; the captions asserted below are French.
            SetupI18n.SetLanguage("fr");
            wizard = new WizardForm();
            wizard.Show();
        }

        T Control<T>(string name)
        {
            // A renamed field makes GetField return null, and the test then fails with
            // NullReferenceException.
            return (T)typeof(WizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        }

        /// <summary>
        /// PerformClick raises Click only while the button can be selected, that is, while it is
        /// visible and enabled.
        /// </summary>
        void Click(string button) => Control<Button>(button).PerformClick();

        void ToOptions()
        {
            Control<RadioButton>("rdoAccept").Checked = true;
            Click("btnNext");
        }

        /// <summary>Clicks Install and runs the wizard's messages until it has succeeded or brought Cancel back, and a little after.</summary>
        void Install()
        {
            Click("btnNext");
            // Pumps for up to about 10 seconds (1000 × 10 ms) until Next is enabled again, on
            // success, or Cancel shows again, on failure.
            for (int i = 0; i < 1000 && !Control<Button>("btnNext").Enabled && !Control<Button>("btnCancel").Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
            // A further 200 ms of pumping lets updates posted after the buttons change reach the
            // form.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        static string CommandLine(Process p)
        {
            // Linux /proc cmdline holds the arguments NUL-separated, which Contains still matches;
            // a process that has exited or cannot be read gives an empty string.
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); } catch { return ""; }
        }

        [Fact]
        public void NextWaitsForAcceptThenNextBackAndCancelMoveThroughTheSteps()
        {
            Assert.False(Control<Button>("btnNext").Enabled);
            ToOptions();
            Assert.True(Control<Panel>("panelOptions").Visible);
            Assert.Equal(InstallerLogic.GetDefaultInstallDir(), Control<TextBox>("txtPath").Text);
            Assert.Equal("Installer", Control<Button>("btnNext").Text);

            Click("btnBack");
            Assert.True(Control<Panel>("panelLicense").Visible);
            Control<RadioButton>("rdoDecline").Checked = true;
            Assert.False(Control<Button>("btnNext").Enabled);

            Click("btnCancel");
            // Cancel on the license step closes and disposes the wizard, with no message box to
            // answer.
            Assert.True(wizard.IsDisposed);
        }

        [Fact]
        public void TheLanguageBoxSwitchesCaptionsAndLicence()
        {
            Control<ComboBox>("cboLang").SelectedIndex = 1;
            Assert.Equal("en", SetupI18n.CurrentLanguage);
            Assert.Equal(new[] { "Next >", "Cancel", "QUASATRO Setup" }, new[] { Control<Button>("btnNext").Text, Control<Button>("btnCancel").Text, wizard.Text });
            Assert.StartsWith("END USER LICENSE AGREEMENT", Control<TextBox>("txtLicense").Text);

            Control<ComboBox>("cboLang").SelectedIndex = 0;
            Assert.Equal(new[] { "Suivant >", "Annuler", "Installation de QUASATRO" }, new[] { Control<Button>("btnNext").Text, Control<Button>("btnCancel").Text, wizard.Text });
            Assert.StartsWith("CONTRAT DE LICENCE", Control<TextBox>("txtLicense").Text);
        }

        [Fact]
        public void AnEmptyPathWarnsAndStaysOnTheOptionsStep()
        {
            ToOptions();
            Control<TextBox>("txtPath").Text = "   ";

            // Answer returns the captions of the boxes it closed: exactly one, the French warning
            // title.
            Assert.Equal(new[] { "Attention" }, Dialogs.Answer(() => Click("btnNext"), DialogResult.OK));
            Assert.True(Control<Panel>("panelOptions").Visible);
        }

        [Fact]
        public void InstallWithTheOptionsOffThenFinishStartsTheAppAndCloses()
        {
            ToOptions();
            Control<TextBox>("txtPath").Text = sandbox.InstallDir;
            foreach (string box in new[] { "chkAutoStart", "chkDesktop", "chkStartMenu" }) Control<CheckBox>(box).Checked = false;
            Install();

            Assert.Equal(100, Control<ProgressBar>("progressBar").Value);
            // Autostart is off, so the status is the plain completion text, not the autostart one.
            Assert.Equal("QUASATRO est installé.", Control<Label>("lblStatus").Text);
            Assert.True(Sandbox.HasKey(Sandbox.UninstallKey));
            Assert.False(File.Exists(sandbox.DesktopShortcut));
            Assert.False(Directory.Exists(sandbox.StartMenuDir));
            Assert.Null(Sandbox.Value(Sandbox.RunKey, "QUASATRO"));

            var before = Process.GetProcesses().Select(p => p.Id).ToList();
            Click("btnNext");
            Assert.True(wizard.IsDisposed);
            string exe = Path.Combine(sandbox.InstallDir, "QUASATRO.exe");
            Process app = null;
            for (int i = 0; i < 50 && app == null; i++, Thread.Sleep(100))
                app = Process.GetProcesses().FirstOrDefault(p => !before.Contains(p.Id) && CommandLine(p).Contains(exe));
            Assert.NotNull(app);
            app.Kill();
        }

        [Fact]
        public void AFailedInstallShowsItsMessageAndBringsCancelBackWithoutFinish()
        {
            ToOptions();
            Directory.CreateDirectory(sandbox.InstallDir);
            File.WriteAllText(Path.Combine(sandbox.InstallDir, "file"), "");
            // A plain file sits where a folder is needed, so creating the install folder throws
            // and the install fails.
            Control<TextBox>("txtPath").Text = Path.Combine(sandbox.InstallDir, "file", "app");

            Assert.Equal(new[] { "Erreur" }, Dialogs.Answer(Install, DialogResult.OK));
            Assert.True(Control<Button>("btnCancel").Visible);
            Assert.False(Control<Button>("btnNext").Enabled);
            Assert.False(Control<CheckBox>("chkLaunchFinish").Visible);
        }

        public void Dispose()
        {
            wizard.Dispose();
            sandbox.Dispose();
        }
    }
}

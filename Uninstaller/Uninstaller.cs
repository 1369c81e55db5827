using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvnoBex
{
    /// <summary>
    /// Every cleanup step is wrapped separately and its errors are ignored, so a failure in one
    /// step does not stop the ones that follow.
    /// </summary>
    static class Uninstaller
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            DialogResult result = MessageBox.Show("Êtes-vous sûr de vouloir désinstaller QUASATRO (Web Download Manager) de votre ordinateur ?", "Désinstallation de QUASATRO", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;

            // The trailing separator is trimmed so the path can be quoted inside the batch script,
            // where a trailing backslash would escape the closing quote.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            StopAllQUASATROProcesses(appDir);

            // Nettoyer les fichiers de configuration et de démarrage automatique
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
                    // Passing false means a missing value does not throw.
                    if (key != null) key.DeleteValue("QUASATRO", false);
                }
            } catch { }

            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string[] shortcuts = new string[] { "QUASATRO - Web Download Manager.lnk", "QUASATRO.lnk" };
                foreach (string shortcut in shortcuts) {
                    string shortcutPath = Path.Combine(desktop, shortcut);
                    if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
                }
            } catch { }

            try {
                string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs\\QUASATRO");
                if (Directory.Exists(startMenuPath)) Directory.Delete(startMenuPath, true);
            } catch { }

            // Supprimer les clés d'entrée dans les Apps & Features
            try { Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\QUASATRO", false); } catch { }
            // Deleting under HKLM needs administrator rights. Without them the exception is
            // swallowed and only the per-user entry is removed.
            try { Registry.LocalMachine.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\QUASATRO", false); } catch { }

            // Supprimer les clés nativeMessaging dans le register
            try {
                // The three deletes share one try block, so if one throws, the ones after it are
                // skipped.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Google\\Chrome\\NativeMessagingHosts\\quasatro_chrome.native_host", false);
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Edge\\NativeMessagingHosts\\quasatro_chrome.native_host", false);
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Mozilla\\NativeMessagingHosts\\wdmff.native_host", false);
            } catch { }

            // Nettoyer les fichiers JSON de la bridge
            try {
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quasatro");
                string[] jsons = new string[] { "quasatro_chrome.native_host.json", "wdmff.native_host.json" };
                foreach (string j in jsons) {
                    string filePath = Path.Combine(baseDir, j);
                    if (File.Exists(filePath)) File.Delete(filePath);
                }
            } catch { }

            // The success message is shown before the script starts, so the script's delay begins
            // only as this process is about to exit and free its executable.
            MessageBox.Show("QUASATRO (Web Download Manager) a été désinstallé avec succès de votre système.", "Désinstallation terminée", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Supprimer le dossier de l'application via un batch asynchrone
            try {
                string batPath = Path.Combine(Path.GetTempPath(), "quasatro_uninstall.bat");
                // Percent signs are doubled so cmd treats a literal % in the install path as text
                // rather than the start of a variable expansion.
                string batDir = appDir.Replace("%", "%%");
                // The script runs after this process exits, so it can remove the folder holding
                // this executable. The ping calls serve as a delay, and a second rmdir is tried if
                // files were still locked. del "%~f0" makes the script delete itself at the end.
                string batContent = $@"@echo off
taskkill /F /IM QUASATRO.exe /T 2>nul
taskkill /F /IM native_host.exe /T 2>nul
ping 127.0.0.1 -n 3 > nul
rmdir /s /q ""{batDir}""
if exist ""{batDir}"" (ping 127.0.0.1 -n 4 > nul & rmdir /s /q ""{batDir}"")
del ""%~f0""
";
                // cmd reads a batch file in the console's OEM code page, so the script is written in
                // it, which keeps accented letters of the install path.
                File.WriteAllText(batPath, batContent, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = batPath,
                    // cmd starts outside the install folder, which it could not remove while in it.
                    WorkingDirectory = Path.GetTempPath(),
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The process is not awaited. The success message above appeared no matter whether
                // the script starts or the folder is actually removed.
                Process.Start(psi);
            } catch { }
        }

        private static void StopAllQUASATROProcesses(string appDir)
        {
            // 1. Tuer via taskkill par nom — rafale unique (idempotent, /T tue aussi les sous-processus)
            string[] names = { "QUASATRO.exe", "quasatro.exe", "native_host.exe", "yt-dlp.exe", "ffmpeg.exe" };
            foreach (string name in names)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/F /IM " + name + " /T") {
                        CreateNoWindow = true, UseShellExecute = false
                    };
                    // The wait is capped at 1.5 s per name so that a hung taskkill cannot block
                    // the uninstall. The next steps catch anything that was missed.
                    using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(1500); }
                }
                catch { }
            }

            int self = Process.GetCurrentProcess().Id;

            // 2. Filet de secours par nom — une seule énumération, pas de polling ; tout passe en try/catch
            var all = Process.GetProcesses();
            foreach (var p in all)
            {
                try
                {
                    // The current process is skipped, since it may live in the install folder or
                    // share a name, and killing it would stop the uninstall partway.
                    if (p.Id == self) continue;
                    string n = p.ProcessName;
                    // ProcessName has no extension, so these names are compared without ".exe".
                    // The comparison ignores case.
                    if (string.Equals(n, "QUASATRO", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, "native_host", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, "yt-dlp", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, "ffmpeg", StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(2000);
                    }
                }
                catch { }
            }

            // 3. Filet de sécurité : tuer tout process dont l'exécutable est dans le dossier d'installation
            if (!string.IsNullOrEmpty(appDir))
            {
                try
                {
                    // The separator is appended so a sibling folder whose name starts with the
                    // same text does not match the prefix.
                    string prefix = Path.GetFullPath(appDir).TrimEnd('\\') + "\\";
                    all = Process.GetProcesses();
                    foreach (var p in all)
                    {
                        try
                        {
                            if (p.Id == self) continue;
                            // MainModule can throw for processes of another bitness or for
                            // protected processes. The inner catch skips those and carries on with
                            // the rest.
                            string filePath = p.MainModule.FileName;
                            if (filePath != null && filePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            {
                                p.Kill();
                                p.WaitForExit(2000);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Les handles disque peuvent rester brièvement ouverts après la sortie — petit répit avant le rmdir
            System.Threading.Thread.Sleep(500);
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;

namespace EvnoBex
{
    /// <summary>
    /// The install itself. Everything it writes is per-user (the folder under LocalApplicationData,
    /// HKCU), in the places that the uninstaller cleans.
    /// </summary>
    public static class InstallerLogic
    {
        public static string GetDefaultInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUASATRO");
        }

        /// <summary>
        /// Runs on the worker thread and touches no control: it reports progress(percent, status),
        /// worded in lang, and throws on failure. Launching is left to the wizard's Finish step.
        /// </summary>
        public static void PerformInstall(string path, bool desktop, bool startMenu, bool autoStart, bool launch, string lang, Action<int, string> progress)
        {
            bool fr = lang == "fr";
            progress(5, fr ? "Création du dossier d'installation..." : "Creating the install folder...");
            Directory.CreateDirectory(path);

            // Les fichiers de l'application viennent du zip embarqué dans Setup.exe ; une installation précédente est écrasée
            using (Stream payload = typeof(InstallerLogic).Assembly.GetManifestResourceStream("payload.zip"))
            using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                int done = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    progress(10 + 60 * done++ / zip.Entries.Count, (fr ? "Extraction de " : "Extracting ") + entry.FullName);
                    entry.ExtractToFile(Path.Combine(path, entry.FullName), true);
                }
            }

            string exe = Path.Combine(path, "QUASATRO.exe");
            if (desktop)
            {
                progress(75, fr ? "Création du raccourci sur le Bureau..." : "Creating the desktop shortcut...");
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QUASATRO.lnk"), exe, path);
            }
            if (startMenu)
            {
                progress(80, fr ? "Création du raccourci dans le menu Démarrer..." : "Creating the Start Menu shortcut...");
                string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs\\QUASATRO");
                CreateShortcut(Path.Combine(startMenuPath, "QUASATRO.lnk"), exe, path);
            }
            if (autoStart)
            {
                progress(85, fr ? "Activation du démarrage avec Windows..." : "Setting up start with Windows...");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) {
                    key.SetValue("QUASATRO", "\"" + exe + "\"");
                }
            }

            // Entrée dans les Apps & Features, que le désinstalleur du dossier supprime
            progress(90, fr ? "Enregistrement dans Applications et fonctionnalités..." : "Registering in Apps & Features...");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\QUASATRO")) {
                key.SetValue("DisplayName", "QUASATRO (Web Download Manager)");
                key.SetValue("InstallLocation", path);
                key.SetValue("UninstallString", "\"" + Path.Combine(path, "Uninstaller.exe") + "\"");
            }
            progress(100, fr ? "Installation terminée." : "Installation complete.");
        }

        /// <summary>
        /// Writes a Shell Link (.lnk) file itself, as there is no COM to do it under Mono: the
        /// header, a LinkInfo with the target's local path, and the working directory.
        /// </summary>
        private static void CreateShortcut(string lnkPath, string target, string workingDir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
            byte[] basePath = Encoding.Default.GetBytes(target + "\0");
            using (BinaryWriter w = new BinaryWriter(File.Create(lnkPath), Encoding.Unicode))
            {
                // ShellLinkHeader (76 bytes): its size, the link CLSID, HasLinkInfo | HasWorkingDir | IsUnicode,
                // then attributes, times, file size and icon left at 0, SW_SHOWNORMAL, no hotkey.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x80);
                w.Write(new byte[36]);
                w.Write(1);
                w.Write(new byte[12]);

                // LinkInfo: a 28-byte header, a VolumeID (fixed drive, empty label), the local base
                // path, then an empty common path suffix.
                const int volumeIdSize = 17;
                int size = 28 + volumeIdSize + basePath.Length + 1;
                w.Write(size);
                w.Write(28);
                w.Write(1);
                w.Write(28);
                w.Write(28 + volumeIdSize);
                w.Write(0);
                w.Write(size - 1);
                w.Write(volumeIdSize); w.Write(3); w.Write(0); w.Write(16); w.Write((byte)0);
                w.Write(basePath);
                w.Write((byte)0);

                // StringData: the working directory in UTF-16, after its length in characters; then the terminal block.
                w.Write((ushort)workingDir.Length);
                w.Write(workingDir.ToCharArray());
                w.Write(0);
            }
        }
    }
}

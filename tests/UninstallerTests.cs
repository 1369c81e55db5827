using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvnoBex.Tests
{
    /// <summary>
    /// Puts in place what the uninstaller removes, runs its Main as the exe does and answers its
    /// message boxes; Dispose removes whatever is left.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\QUASATRO";
        const string NativeKey = "Software\\Mozilla\\NativeMessagingHosts\\wdmff.native_host";

        readonly string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        readonly string bridgeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quasatro");
        readonly string batPath = Path.Combine(Path.GetTempPath(), "quasatro_uninstall.bat");
        readonly List<string> madeDirs = new List<string>(), madeKeys = new List<string>();
        readonly string shortcut, json;

        public UninstallerTests()
        {
            shortcut = Path.Combine(MakeDir(desktop), "QUASATRO.lnk");
            json = Path.Combine(MakeDir(bridgeDir), "quasatro_chrome.native_host.json");
            File.WriteAllText(shortcut, "");
            File.WriteAllText(json, "{}");
            using (RegistryKey key = MakeKey(RunKey)) key.SetValue("QUASATRO", "\"QUASATRO.exe\"");
            using (RegistryKey key = MakeKey(UninstallKey)) key.SetValue("DisplayName", "QUASATRO");
            using (RegistryKey key = MakeKey(NativeKey)) key.SetValue("", json);
        }

        /// <summary>Remembers the outermost key of the path that is not there yet, to delete it after.</summary>
        RegistryKey MakeKey(string name)
        {
            string[] parts = name.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string outer = string.Join("\\", parts, 0, i);
                if (!HasKey(outer)) { madeKeys.Add(outer); break; }
            }
            return Registry.CurrentUser.CreateSubKey(name);
        }

        string MakeDir(string dir)
        {
            if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); madeDirs.Add(dir); }
            return dir;
        }

        static List<string> RunUninstaller(params DialogResult[] answers)
        {
            var main = Type.GetType("EvnoBex.Uninstaller, Uninstaller").Assembly.EntryPoint;
            return Dialogs.Answer(() => main.Invoke(null, null), answers);
        }

        static bool HasRunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) return key?.GetValue("QUASATRO") != null;
        }

        static bool HasKey(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name)) return key != null;
        }

        [Fact]
        public void YesRemovesEverythingAndWritesTheFolderRemovalScript()
        {
            var captions = RunUninstaller(DialogResult.Yes, DialogResult.OK);

            Assert.Equal(new[] { "Désinstallation de QUASATRO", "Désinstallation terminée" }, captions);
            Assert.False(HasRunValue());
            Assert.False(HasKey(UninstallKey));
            Assert.False(HasKey(NativeKey));
            Assert.False(File.Exists(shortcut));
            Assert.False(File.Exists(json));
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            Assert.Contains("rmdir /s /q \"" + appDir + "\"", File.ReadAllText(batPath));
        }

        [Fact]
        public void NoLeavesEverything()
        {
            var captions = RunUninstaller(DialogResult.No);

            Assert.Equal(new[] { "Désinstallation de QUASATRO" }, captions);
            Assert.True(HasRunValue());
            Assert.True(HasKey(UninstallKey));
            Assert.True(HasKey(NativeKey));
            Assert.True(File.Exists(shortcut));
            Assert.True(File.Exists(json));
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) key?.DeleteValue("QUASATRO", false);
            foreach (string key in new[] { UninstallKey, NativeKey }.Concat(madeKeys)) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            foreach (string file in new[] { shortcut, json, batPath }) File.Delete(file);
            foreach (string dir in madeDirs) Directory.Delete(dir, true);
        }
    }
}

/*
 * Records, when built, which per-user folders and registry key chains are absent, so that Dispose
 * can remove them again together with the fixed files, keys and folders that Setup and the
 * uninstaller write. Each test class instance owns one, and with parallel runs turned off, tests
 * do not share leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace EvnoBex.Tests
{
    /// <summary>
    /// The places that Setup writes and the uninstaller cleans, and a fresh install folder. It
    /// remembers which folders and keys are missing before a test and removes what the test leaves.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\QUASATRO";
        public const string NativeKey = "Software\\Mozilla\\NativeMessagingHosts\\wdmff.native_host";

        /// <summary>
        /// A fresh GUID keeps each sandbox's install folder apart, and the name's non-ASCII letter
        /// means every install path handed to Setup contains one.
        /// </summary>
        public readonly string InstallDir = Path.Combine(Path.GetTempPath(), "évnobex-" + Guid.NewGuid().ToString("N"));
        public readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QUASATRO.lnk");
        public readonly string StartMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs\\QUASATRO");
        public readonly string Json = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quasatro", "quasatro_chrome.native_host.json");
        public readonly string BatPath = Path.Combine(Path.GetTempPath(), "quasatro_uninstall.bat");
        /// <summary>
        /// Only the outermost missing folder or key is kept, because deleting it also removes
        /// whatever the test creates beneath it.
        /// </summary>
        readonly List<string> missingDirs = new List<string>(), missingKeys = new List<string>();

        public Sandbox()
        {
            foreach (string dir in new[] { Path.GetDirectoryName(DesktopShortcut), Path.GetDirectoryName(Json) })
                if (!Directory.Exists(dir)) missingDirs.Add(dir);
            foreach (string name in new[] { RunKey, UninstallKey, NativeKey })
            {
                string[] parts = name.Split('\\');
                // Tries prefixes shortest first: for UninstallKey that is Software, then
                // Software\Microsoft, and so on up to the full name, taking the first one that is
                // absent; if all exist, outer is null and nothing is recorded.
                string outer = Enumerable.Range(1, parts.Length).Select(i => string.Join("\\", parts, 0, i)).FirstOrDefault(k => !HasKey(k));
                if (outer != null) missingKeys.Add(outer);
            }
        }

        public static bool HasKey(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name)) return key != null;
        }

        public static object Value(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name)) return key?.GetValue(value);
        }

        public void Dispose()
        {
            // Only the QUASATRO value goes; the Run key itself is kept, and false makes a missing
            // value no error.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) key?.DeleteValue("QUASATRO", false);
            foreach (string key in new[] { UninstallKey, NativeKey }.Concat(missingKeys)) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            foreach (string file in new[] { DesktopShortcut, Json, BatPath }) File.Delete(file);
            // Deletion is recursive, and the Exists check skips folders that are already gone.
            foreach (string dir in missingDirs.Concat(new[] { InstallDir, StartMenuDir }))
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvnoBex.Tests
{
    /// <summary>
    /// Starts from a real install with every option, adds the browser bridge's key and JSON file
    /// and a process under the app's name, then runs the uninstaller's Main as the exe does.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        readonly Sandbox sandbox = new Sandbox();
        readonly Process app;

        public UninstallerTests()
        {
            InstallerLogic.PerformInstall(sandbox.InstallDir, true, true, true, false, "fr", (pct, status) => { });
            Directory.CreateDirectory(Path.GetDirectoryName(sandbox.Json));
            File.WriteAllText(sandbox.Json, "{}");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Sandbox.NativeKey)) key.SetValue("", sandbox.Json);
            // Mono names a managed exe's process after its runtime, so a copy of sleep under the app's name
            // stands for the running app.
            string appCopy = Path.Combine(sandbox.InstallDir, "QUASATRO");
            File.Copy("/bin/sleep", appCopy);
            app = Process.Start(appCopy, "60");
        }

        /// <summary>
        /// Runs Main as the exe in the install folder does: Mono reads BaseDirectory from the
        /// domain's setup, which points at that folder for the run.
        /// </summary>
        List<string> RunUninstaller(Action<Form> seen, params DialogResult[] answers)
        {
            var main = Type.GetType("EvnoBex.Uninstaller, Uninstaller").Assembly.EntryPoint;
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            string testBase = setup.ApplicationBase;
            setup.ApplicationBase = sandbox.InstallDir + "/";
            try { return Dialogs.Answer(() => main.Invoke(null, null), seen, answers); }
            finally { setup.ApplicationBase = testBase; }
        }

        /// <summary>The app's process, the Run value, the Uninstall and bridge keys, the shortcuts and the JSON file.</summary>
        bool[] WhatIsLeft()
        {
            return new[] {
                !app.HasExited, Sandbox.Value(Sandbox.RunKey, "QUASATRO") != null, Sandbox.HasKey(Sandbox.UninstallKey), Sandbox.HasKey(Sandbox.NativeKey),
                File.Exists(sandbox.DesktopShortcut), Directory.Exists(sandbox.StartMenuDir), File.Exists(sandbox.Json)
            };
        }

        [Fact]
        public void YesStopsTheAppRemovesWhatSetupWroteAndWritesTheFolderRemovalScript()
        {
            File.Delete(sandbox.BatPath);
            bool scriptBeforeDone = false;
            var captions = RunUninstaller(box => scriptBeforeDone |= File.Exists(sandbox.BatPath), DialogResult.Yes, DialogResult.OK);

            Assert.Equal(new[] { "Désinstallation de QUASATRO", "Désinstallation terminée" }, captions);
            Assert.Equal(new bool[7], WhatIsLeft());
            // The script starts only once the message is closed, and is read in the OEM code page as cmd reads it.
            Assert.False(scriptBeforeDone);
            var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            Assert.Contains("rmdir /s /q \"" + sandbox.InstallDir + "\"", File.ReadAllText(sandbox.BatPath, oem));
        }

        [Fact]
        public void NoLeavesEverything()
        {
            var captions = RunUninstaller(box => { }, DialogResult.No);

            Assert.Equal(new[] { "Désinstallation de QUASATRO" }, captions);
            Assert.Equal(Enumerable.Repeat(true, 7), WhatIsLeft());
        }

        public void Dispose()
        {
            if (!app.HasExited) app.Kill();
            app.WaitForExit();
            sandbox.Dispose();
        }
    }
}

/*
 * Tests run the built exe as a child mono process in a fresh temp folder, with the stubs folder
 * first on PATH. They check the results through a file-backed HKLM that the test process and the
 * child share. The constructor makes the folder for each test. Dispose deletes that folder and the
 * registry folder, so every test starts with nothing installed and an empty registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RalneRio.Tests {
    // Runs RalneRio.exe as its users do: under mono, as root, in an empty folder that stands for
    // Program Files, with stubs/ on PATH and HKLM kept in a temporary folder.
    public class InstallerTests : IDisposable {
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Built, "../../../../../stubs"));
        /// <summary>
        /// The registry folder is static and shared by all tests, but each Dispose wipes it.
        /// </summary>
        static readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "ralnerio-registry");
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalneRio";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\RalneRio";
        const string CommandKey = @"Software\Classes\mpconnect\shell\open\command";
        readonly string folder = Path.Combine(Path.GetTempPath(), "ralnerio-" + Guid.NewGuid());
        string Dir { get { return Path.Combine(folder, "RalneRio"); } }
        string Exe { get { return Path.Combine(Dir, "RalneRio.exe"); } }

        /// <summary>
        /// This is set in this process before any Registry call, so Value and Exists read the same
        /// store. Children started with UseShellExecute false inherit the variable.
        /// </summary>
        static InstallerTests() {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
        }

        public InstallerTests() { Directory.CreateDirectory(folder); }

        public void Dispose() {
            foreach (var d in new[] { folder, RegistryDir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        /// <summary>
        /// Arguments are appended raw after the quoted exe path. The test fails if the child runs
        /// longer than 60 s, and otherwise gets the child's exit code.
        /// </summary>
        int Run(string exe, string args) {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                UseShellExecute = false, WorkingDirectory = folder
            };
            // ':' is the Unix PATH separator. Putting Stubs first makes its programs win over any
            // others of the same name.
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi)) {
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        /// <summary>
        /// This runs the freshly built copy, not the installed one at Exe.
        /// </summary>
        int Start(string args = "") { return Run(Path.Combine(Built, "RalneRio.exe"), args); }

        static object Value(string key, string name) {
            using (var k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        static bool Exists(string key) {
            using (var k = Registry.LocalMachine.OpenSubKey(key)) return k != null;
        }

        [Fact]
        public void StartInstallsFilesAndKeys() {
            Assert.Equal(0, Start());
            foreach (var f in new[] { "RalneRio.exe", "mpcsvc.exe", "wintun.dll", "WebView2Loader.dll" })
                Assert.True(File.Exists(Path.Combine(Dir, f)), f);
            // Each registry value is expected to hold the installed exe path in quotes, followed
            // by its arguments.
            string q = "\"" + Exe + "\"";
            Assert.Equal("1.1.0", Value(UninstallKey, "DisplayVersion"));
            Assert.Equal(q + " --uninstall", Value(UninstallKey, "UninstallString"));
            Assert.Equal(q + " --uninstall --quiet", Value(UninstallKey, "QuietUninstallString"));
            // The empty name reads the key's default value.
            Assert.Equal(q + " \"%1\"", Value(CommandKey, ""));
            Assert.Equal(q + " --tray", Value(RunKey, "RalneRio"));
            Assert.Equal(Path.Combine(Dir, "mpcsvc.exe"), Value(ServiceKey, "ImagePath"));
        }

        [Fact]
        public void QuietUninstallRemovesKeysServiceAndFolder() {
            Assert.Equal(0, Start());
            Assert.Equal(0, Run(Exe, "--uninstall --quiet"));
            Assert.False(Exists(UninstallKey));
            Assert.False(Exists(@"Software\Classes\mpconnect"));
            Assert.Null(Value(RunKey, "RalneRio"));
            Assert.False(Exists(ServiceKey));
            // This polls up to 100 times at 100 ms, about 10 s. A folder removed after the
            // uninstall process has exited still passes.
            for (int i = 0; i < 100 && Directory.Exists(Dir); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(Dir));
        }

        [Fact]
        public void StartReinstallsOnlyWhenInstalledIsOlder() {
            Assert.Equal(0, Start());
            // A second start with the same version installed must not reinstall, so no .old backup
            // may appear.
            Assert.Equal(0, Start());
            Assert.False(File.Exists(Exe + ".old"));

            // An installed exe without version information counts as older. The next start keeps
            // it as RalneRio.exe.old and copies the built exe in its place.
            File.WriteAllText(Exe, "no version information");
            Assert.Equal(0, Start());
            Assert.Equal("no version information", File.ReadAllText(Exe + ".old"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Built, "RalneRio.exe")), File.ReadAllBytes(Exe));
        }

        [Fact]
        public void UninstallWithNothingInstalledSucceeds() {
            Assert.Equal(0, Start("--uninstall --quiet"));
        }

        [Fact]
        public void InstallFailsWhenServiceDoesNotRegister() {
            // With an empty file placed at LocalMachine/system in the registry folder, --install
            // is expected to exit 1 and leave no uninstall key.
            Directory.CreateDirectory(Path.Combine(RegistryDir, "LocalMachine"));
            File.WriteAllText(Path.Combine(RegistryDir, "LocalMachine", "system"), "");
            Assert.Equal(1, Start("--install"));
            Assert.False(Exists(UninstallKey));
            string log = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "RalneRio", "setup.log");
            // The last line of setup.log must end with the message that the RalneRio service did
            // not start.
            Assert.EndsWith("служба RalneRio не запустилась", File.ReadAllLines(log).Last());
        }
    }
}

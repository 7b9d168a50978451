/*
 * Installs, upgrades and removes the app under Program Files on Windows, and keeps a shared data
 * folder for the setup log. Install stops an existing service helper and copies the running
 * executable and the embedded resources into place. It then registers the service and writes an
 * uninstall entry, a URL protocol handler, a Run autostart value and two shortcuts, all under HKLM
 * and the common profile. Uninstall relaunches itself elevated with "--uninstall --quiet" when the
 * process is not an administrator. The elevated run kills other instances, unregisters the
 * service, deletes the registry entries and shortcuts, and leaves folder deletion to a delayed cmd
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RalneRio {
    static class Installer {
        /// <summary>
        /// Normalized with GetFullPath so that RunningInstalled can compare it with the full path
        /// of the running assembly.
        /// </summary>
        public static readonly string Dir = Path.GetFullPath(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "RalneRio"));
        public static readonly string ExePath = Path.Combine(Dir, "RalneRio.exe");
        public static readonly string SvcPath = Path.Combine(Dir, "mpcsvc.exe");
        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RalneRio");
        const string Key = "RalneRio";
        const string Proto = "mpconnect";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalneRio";
        const string ConfirmUninstall = "Удалить RalneRio? Ключ и сертификат этого компьютера будут удалены.";
        /// <summary>
        /// Path of the running executable, used both as the copy source during install and as the
        /// program relaunched for elevation.
        /// </summary>
        static string Self { get { return Assembly.GetExecutingAssembly().Location; } }

        public static bool RunningInstalled {
            // Compared case-insensitively, as Windows paths are; true means this process is the
            // installed copy, so Install must not copy it over itself.
            get { return string.Equals(Path.GetFullPath(Self), ExePath, StringComparison.OrdinalIgnoreCase); }
        }
        public static bool IsInstalled {
            get { return File.Exists(ExePath) && File.Exists(SvcPath); }
        }
        /// <summary>
        /// True when the installed executable's product version is below 1.1.0 or cannot be read.
        /// Example: "1.0.9+abc" is cut to "1.0.9", and Newer("1.1.0", "1.0.9") returns true at the
        /// second part, because 1 &gt; 0.
        /// </summary>
        public static bool InstalledIsOlder {
            get {
                try {
                    // GetVersionInfo throws for a missing file, so the catch below counts an
                    // absent install as older.
                    var v = FileVersionInfo.GetVersionInfo(ExePath).ProductVersion ?? "0";
                    v = v.Split('+')[0];
                    return Newer("1.1.0", v);
                } catch (Exception) { return true; }
            }
        }
        /// <summary>
        /// Compares dotted versions part by part; missing or non-numeric parts count as 0, so "1.1"
        /// equals "1.1.0" and yields false, and only a strictly greater a yields true.
        /// </summary>
        static bool Newer(string a, string b) {
            var x = a.Split('.');
            var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int p = i < x.Length && int.TryParse(x[i], out int m) ? m : 0;
                int q = i < y.Length && int.TryParse(y[i], out int n) ? n : 0;
                if (p != q) return p > q;
            }
            return false;
        }

        /// <summary>
        /// Appends one local-time line in sortable "s" format; every failure is swallowed, so
        /// logging can never abort an install or uninstall.
        /// </summary>
        public static void Log(string s) {
            try {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "setup.log"),
                    DateTime.Now.ToString("s") + " " + s + Environment.NewLine);
            } catch (Exception) { }
        }

        /// <summary>
        /// The runas verb raises the UAC prompt; the caller blocks until the child exits, and only
        /// exit code 0 counts as success. Declining the prompt throws Win32Exception, which gives
        /// false.
        /// </summary>
        public static bool RunElevated(string arg) {
            try {
                var p = Process.Start(new ProcessStartInfo(Self, arg) {
                    Verb = "runas", UseShellExecute = true
                });
                p.WaitForExit();
                return p.ExitCode == 0;
            } catch (System.ComponentModel.Win32Exception) { return false; }
        }

        /// <summary>
        /// After the first failure, retries up to 20 more times, 500 ms apart, which is about 10
        /// seconds; the 21st failure is no longer caught and propagates to the caller.
        /// </summary>
        static void Extract(string resource, string target) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                // Файл могут держать ещё не остановленный процесс или антивирус:
                // при записи «файл занят» означает не крах, а то, что его ещё
                // не отпустили, — и это поправимо, если подождать.
                for (int attempt = 0; ; attempt++) {
                    try {
                        using (var f = File.Create(target)) stream.CopyTo(f);
                        return;
                    } catch (IOException) when (attempt < 20) {
                        // Rewinds the resource stream because the failed attempt may already have
                        // read part of it.
                        stream.Position = 0;
                        System.Threading.Thread.Sleep(500);
                    } catch (UnauthorizedAccessException) when (attempt < 20) {
                        stream.Position = 0;
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        // Свой файл в работающую программу копировать нельзя, но переименовать
        // можно: после этого запись проходит, а запущенная копия продолжает
        // жить из переименованного файла до следующего запуска.
        static void ReplaceExe(string from, string to) {
            // The current file is moved aside to name.old. If a previous .old is still locked and
            // cannot be deleted, a tick-stamped name is used instead. A failed move is ignored,
            // and File.Copy then overwrites the file or throws.
            if (File.Exists(to)) {
                string old = to + ".old";
                try { if (File.Exists(old)) File.Delete(old); }
                catch (Exception) { old = to + "." + DateTime.Now.Ticks + ".old"; }
                try { File.Move(to, old); } catch (Exception) { }
            }
            File.Copy(from, to, true);
        }

        /// <summary>
        /// Runs the service executable hidden with a single command and waits up to 60 seconds; a
        /// timeout returns -1, otherwise its exit code.
        /// </summary>
        static int Svc(string arg) {
            var p = Process.Start(new ProcessStartInfo(SvcPath, arg) {
                CreateNoWindow = true, UseShellExecute = false
            });
            p.WaitForExit(60000);
            if (!p.HasExited) return -1;
            return p.ExitCode;
        }

        public static void Install() {
            Log("установка 1.1.0");
            Directory.CreateDirectory(Dir);

            // Stops the running service first so that its files are released before they are
            // replaced.
            if (File.Exists(SvcPath)) Svc("stop");
            if (!RunningInstalled) ReplaceExe(Self, ExePath);
            // The service binary is extracted beside the target under another name, then swapped
            // in through ReplaceExe, so a locked binary is renamed rather than overwritten.
            ReplaceExe(ExtractSvc(), SvcPath);
            Extract("wintun.dll", Path.Combine(Dir, "wintun.dll"));
            Extract("WebView2Loader.dll", Path.Combine(Dir, "WebView2Loader.dll"));

            // A nonzero exit aborts before any registry entry is written, so the copied files
            // remain but no uninstall entry points to them.
            if (Svc("install") != 0) throw new Exception("служба RalneRio не запустилась");

            // Quoted because the folder lies under Program Files, whose path contains a space.
            string q = "\"" + ExePath + "\"";
            RegistryKey hk = Registry.LocalMachine;
            using (var k = hk.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", "RalneRio");
                k.SetValue("DisplayVersion", "1.1.0");
                k.SetValue("Publisher", "CybeRen");
                k.SetValue("DisplayIcon", ExePath);
                k.SetValue("InstallLocation", Dir);
                k.SetValue("UninstallString", q + " --uninstall");
                k.SetValue("QuietUninstallString", q + " --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            using (var k = hk.CreateSubKey(@"Software\Classes\" + Proto)) {
                k.SetValue("", "URL:RalneRio");
                k.SetValue("URL Protocol", "");
                using (var c = k.CreateSubKey("DefaultIcon")) c.SetValue("", ExePath + ",0");
                // Windows substitutes the full invoked URL for %1, so the app receives it as its
                // first argument.
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", q + " \"%1\"");
            }

            // Autostarts for every user at logon, in tray mode.
            using (var k = hk.CreateSubKey(RunKey)) k.SetValue(Key, q + " --tray");

            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms));
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

            Log("установлено");
        }

        static string ExtractSvc() {
            string p = Path.Combine(Dir, "mpcsvc.new");
            Extract("mpcsvc.exe", p);
            return p;
        }

        /// <summary>
        /// Creates the link through the WScript.Shell COM object via dynamic; errors are only
        /// logged, so a missing shortcut never fails the install.
        /// </summary>
        static void Shortcut(string folder) {
            try {
                dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic lnk = sh.CreateShortcut(Path.Combine(folder, "RalneRio.lnk"));
                lnk.TargetPath = ExePath;
                lnk.WorkingDirectory = Dir;
                lnk.IconLocation = ExePath + ",0";
                lnk.Description = "Корпоративный VPN CybeRen";
                lnk.Save();
            } catch (Exception e) { Log("ярлык: " + e.Message); }
        }

        public static void Uninstall(bool quiet) {
            // Without admin rights it asks first unless quiet, then passes --quiet to the elevated
            // copy so that the copy does not ask a second time.
            if (!IsAdmin()) {
                if (!quiet && MessageBox.Show(ConfirmUninstall, "RalneRio",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                RunElevated("--uninstall --quiet");
                return;
            }
            if (!quiet && MessageBox.Show(ConfirmUninstall, "RalneRio",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Kills every other process with the same name so that their files are unlocked; this
            // process is skipped, and failures are ignored.
            foreach (var p in Process.GetProcessesByName(Key)) {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            }
            if (File.Exists(SvcPath)) Svc("uninstall");
            RegistryKey hk = Registry.LocalMachine;
            // Passing false makes each removal tolerate keys that are already gone, so a repeated
            // uninstall does not throw.
            hk.DeleteSubKeyTree(UninstallKey, false);
            hk.DeleteSubKeyTree(@"Software\Classes\" + Proto, false);
            using (var k = hk.CreateSubKey(RunKey)) k.DeleteValue(Key, false);
            foreach (var folder in new[] {
                    Environment.SpecialFolder.CommonPrograms,
                    Environment.SpecialFolder.CommonDesktopDirectory
                }) {
                string lnk = Path.Combine(Environment.GetFolderPath(folder), "RalneRio.lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
            }
            // Свой файл удалить нельзя, поэтому папку чистит сосед уже после
            // выхода.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"") {
                CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
        }

        /// <summary>
        /// Under UAC, a non-elevated token from an administrator account reports false here, which
        /// sends Uninstall down the relaunch path.
        /// </summary>
        static bool IsAdmin() {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

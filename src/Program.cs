/*
 * Main chooses its work from flags: --uninstall wins over --install, and only --uninstall reads
 * --quiet. An --install failure is logged and returns 1. With no flag, a copy not running from the
 * installed location may relaunch itself elevated with --install.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RalneRio {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            if (Array.IndexOf(args, "--uninstall") >= 0) {
                Installer.Uninstall(Array.IndexOf(args, "--quiet") >= 0);
                return 0;
            }
            if (Array.IndexOf(args, "--install") >= 0) {
                try { Installer.Install(); }
                catch (Exception e) { Installer.Log(e.Message); return 1; }
                return 0;
            }
            // Reinstall happens only when nothing is installed or the installed copy is older. The
            // error box appears only if the elevated relaunch reports failure, and Main still
            // returns 0.
            if (!Installer.RunningInstalled && (!Installer.IsInstalled || Installer.InstalledIsOlder)
                    && !Installer.RunElevated("--install"))
                MessageBox.Show("Не удалось установить RalneRio. Подробности в " +
                    Path.Combine(Installer.DataDir, "setup.log"), "RalneRio",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 0;
        }
    }
}

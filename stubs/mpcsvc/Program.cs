// Stand-in for the client's VPN service mpcsvc.exe, which is not in this source: it only
// registers and removes the service where Windows keeps services, as Installer asks of it.
using System;
using System.Reflection;
using Microsoft.Win32;

static class Program {
    const string Key = @"SYSTEM\CurrentControlSet\Services\RalneRio";

    static int Main(string[] args) {
        try {
            switch (args.Length == 1 ? args[0] : "") {
                case "install":
                    using (var k = Registry.LocalMachine.CreateSubKey(Key))
                        k.SetValue("ImagePath", Assembly.GetExecutingAssembly().Location);
                    return 0;
                case "stop": return 0;
                case "uninstall":
                    Registry.LocalMachine.DeleteSubKeyTree(Key, false);
                    return 0;
                default: return 2;
            }
        } catch (Exception e) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

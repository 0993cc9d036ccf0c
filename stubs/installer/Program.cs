// Stand-in for Microsoft's installers, served under their names (vc_redist.x64.exe,
// MicrosoftEdgeWebview2Setup.exe): records its runtime as installed in the registry, where the setup
// looks for it, and exits with the code the real installer gives (1638 when already installed).
using System;
using System.IO;
using Microsoft.Win32;

namespace Installer
{
    static class Program
    {
        static int Main(string[] args)
        {
            bool vc = Path.GetFileName(Environment.GetCommandLineArgs()[0]).StartsWith("vc_redist", StringComparison.OrdinalIgnoreCase);
            string key = vc ? @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"
                            : @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            using (RegistryKey runtime = Registry.LocalMachine.CreateSubKey(key))
            {
                if (vc && Convert.ToString(runtime.GetValue("Installed")) == "1") return 1638;
                if (vc) { runtime.SetValue("Installed", 1); runtime.SetValue("Version", "v14.40.33810.00"); }
                else runtime.SetValue("pv", "120.0.2210.91");
            }
            Console.WriteLine((vc ? "Visual C++ runtime" : "WebView2") + " installed (" + string.Join(" ", args) + ")");
            return 0;
        }
    }
}

// STAND-IN for a program's setup file, as the vendor's catalogue and Update.json hand it out. It
// records the program it installs under the registry's Uninstall key (HKCU), as a real setup would,
// and exits with the code its arguments give. A failed setup (any other code than 0 or 3010)
// records nothing.
// Arguments: /name:<DisplayName> /version:<DisplayVersion> [/exit:<code>] [/wait:<seconds>]
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace QuaroVex.Stubs.Installer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string Arg(string key, string fallback) => args
                .Where(a => a.StartsWith($"/{key}:", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(key.Length + 2)).DefaultIfEmpty(fallback).First();

            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg("wait", "0"))));
            var code = int.Parse(Arg("exit", "0"));
            if (code != 0 && code != 3010) return code;

            var name = Arg("name", "Program");
            using (var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{name}"))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", Arg("version", "1.0"));
            }
            return code;
        }
    }
}

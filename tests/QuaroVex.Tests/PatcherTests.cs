/*
 * End-to-end tests that run the built Patcher.exe under mono against the shared local server. Each
 * is judged by the Patch.txt log, the registry and the setup file under ProgramData. RunPatcher
 * fakes an installed QuaroVex by writing Version and Path under HKCU\Software\QuaroVex, and points
 * the child process at the server through QUAROVEX_SERVER. It removes the key and the temporary
 * folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using QuaroVex.Core;
using Xunit;

namespace QuaroVex.Tests
{
    [Collection("Server")]
    public class PatcherTests
    {
        private readonly ServerFixture _server;

        public PatcherTests(ServerFixture server)
        {
            _server = server;
        }

        private string RunPatcher(string installedVersion)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\QuaroVex"))
            {
                key.SetValue("Version", installedVersion);
                // Path names the temporary folder with a trailing separator; that folder is also
                // the working directory, where the patcher's Patch.txt is read from.
                key.SetValue("Path", folder + Path.DirectorySeparatorChar);
                // Flush writes the values out before the child process starts and reads them.
                key.Flush();
            }
            try
            {
                var start = new ProcessStartInfo("mono", $"\"{Path.Combine(ServerFixture.Root, "QuaroVex.Patcher", "bin", "Debug", "net48", "Patcher.exe")}\"")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false
                };
                start.EnvironmentVariables["QUAROVEX_SERVER"] = _server.Address;
                // MONO_IOMAP=all makes mono resolve Windows-style paths without regard to case or
                // separator.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // WaitForExit returns false after 60 seconds, failing the test instead of letting
                // it hang on a patcher that never exits.
                using (var patcher = Process.Start(start)) Assert.True(patcher.WaitForExit(60000));
                return File.ReadAllText(Path.Combine(folder, "Patch.txt"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\QuaroVex");
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OlderQuaroVexIsUpdatedThenStarted()
        {
            var setup = Path.Combine(Constants.ProgramData, "QuaroVexSetup.exe");
            const string record = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuaroVex";
            try
            {
                var log = RunPatcher("1.0.0.0");

                Assert.Contains("Installation exited with code: 0", log);
                Assert.Equal("1.1.0.0", Registry.GetValue(record, "DisplayVersion", null));
                Assert.True(File.Exists(setup));
                Assert.Contains("QuaroVex.exe", log);
            }
            finally
            {
                File.Delete(setup);
                // With false, no exception is thrown if the record was never written because an
                // earlier step failed.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuaroVex", false);
            }
        }

        [Fact]
        public void CurrentQuaroVexIsLeftAsItIs()
        {
            // An earlier run (the README's) may have left its setup file: only this run's download counts.
            var setup = new FileInfo(Path.Combine(Constants.ProgramData, "QuaroVexSetup.exe"));
            // Null stands for no file, so comparing before and after also covers a file that never
            // existed.
            var before = setup.Exists ? setup.LastWriteTimeUtc : (DateTime?)null;

            var log = RunPatcher("1.1.0.0");

            Assert.Matches(@"\[Information\] \S+ 1\.1\.0\.0", log);
            Assert.DoesNotContain("Installation exited", log);
            setup.Refresh();
            // An unchanged timestamp, or a file that is still missing, shows that this run
            // downloaded nothing.
            Assert.Equal(before, setup.Exists ? setup.LastWriteTimeUtc : (DateTime?)null);
        }
    }
}

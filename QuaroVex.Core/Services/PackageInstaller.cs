/*
 * Starts a setup program and reports its exit code, either blocking in Install or awaiting in
 * InstallAsync. Both methods build the start info the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroVex.Core.Services
{
    /// <summary>
    /// Runs a downloaded setup file: an .msi through msiexec, anything else as it is.
    /// </summary>
    public class PackageInstaller
    {
        public int Install(string file, string arguments)
        {
            using (var process = Process.Start(StartInfo(file, arguments)))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// On cancellation the setup process is ended and OperationCanceledException is thrown.
        /// </summary>
        public async Task<int> InstallAsync(string file, string arguments, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // EnableRaisingEvents must be on for Exited to fire. The handler is attached before
            // Start, so a setup that ends at once still completes the task. Continuations run
            // asynchronously, so the awaiting code doesn't run inside the Exited callback.
            using (var process = new Process { StartInfo = StartInfo(file, arguments), EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                process.Exited += (sender, args) => exited.TrySetResult(process.ExitCode);
                process.Start();
                using (token.Register(() =>
                {
                    // TrySetCanceled succeeds only while no exit code has been set, so Kill is
                    // reached only when the setup hasn't yet reported its exit.
                    if (exited.TrySetCanceled())
                        process.Kill();
                }))
                {
                    try
                    {
                        return await exited.Task;
                    }
                    catch (TaskCanceledException)
                    {
                        throw new OperationCanceledException(token);
                    }
                }
            }
        }

        private static ProcessStartInfo StartInfo(string file, string arguments)
        {
            // The check ignores case, so "Setup.MSI" also goes through msiexec. With shell execute
            // off only executables can be started, so C:\x\a.msi with /qn becomes msiexec /i
            // "C:\x\a.msi" /qn.
            return string.Equals(Path.GetExtension(file), ".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec", $"/i \"{file}\" {arguments}") { UseShellExecute = false }
                : new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        }
    }
}

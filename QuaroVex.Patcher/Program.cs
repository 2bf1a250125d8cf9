/*
 * Waits for a running QuaroVex to close, reads Update.json and compares its version with the one
 * found in the registry. When the new one is higher, it downloads and runs the setup, then starts
 * QuaroVex in the tray. Any exception ends the run in the catch, and QuaroVex is then not started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaroVex.Core;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services;
using Serilog;
using Serilog.Events;
using File = System.IO.File;

namespace QuaroVex.Patcher
{
  internal class Program
  {
    static string configFile = "UpdateConfig.json";
    static readonly string configLocation = Constants.ServerAddress("https://updates.example/downloads/Update.json");
    static readonly string subKey = "\\Software\\QuaroVex";
    /// <summary>
    /// Registry.GetValue takes the full key name including the hive, here
    /// HKEY_LOCAL_MACHINE\Software\QuaroVex.
    /// </summary>
    static string localMachine = $"HKEY_LOCAL_MACHINE{subKey}";
    static string currentUser = $"HKEY_CURRENT_USER{subKey}";

    private static void Main(string[] args)
    {
      try
      {
        // Only the first matching process is waited for.
        var processes = Process.GetProcessesByName("QuaroVex");
        if (processes.Any())
        {
          processes.FirstOrDefault()?.WaitForExit();
        }

        Log.Logger = new LoggerConfiguration()
          .WriteTo.File("Patch.txt", LogEventLevel.Information, "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message:lj}{NewLine}{Exception}")
          .CreateLogger();

        using (var web = new WebClient())
        {
          var json = web.DownloadString(configLocation);

          var config = JsonConvert.DeserializeObject<Config>(json);
          var installDir = Registry.GetValue(localMachine, "Path", null) as string;
          var installedVersion = Registry.GetValue(localMachine, "Version", null) as string;

          Log.Information("{config}", JsonConvert.SerializeObject(config, Formatting.Indented));

          // GetValue returns null when the key is missing and returns the default only when the
          // value is missing, hence the extra fallback.
          if(string.IsNullOrWhiteSpace(installedVersion))
            installedVersion = Registry.GetValue(currentUser, "Version", "0.0.0.0") as string ?? "0.0.0.0";

          // The default ends in a backslash, which the later installDir + "QuaroVex.exe" relies
          // on.
          if (string.IsNullOrWhiteSpace(installDir))
            installDir = Registry.GetValue(currentUser, "Path", null) as string ?? $"{ProgramFilesx86()}\\QuaroVex\\";

          Log.Information("{path} {version}", installDir, installedVersion);

          if (new Version(installedVersion) < new Version(config.Version))
          {
            var fileLocation = $"{Constants.ProgramData}\\{config.FileName}";
            web.DownloadFile(new Uri(config.UrlLocation), fileLocation);

            var installer = new PackageInstaller();
            var exitCode = installer.Install(fileLocation, config.Arguments);
            Log.Information("Installation exited with code: {code}", exitCode);

            Log.Information("{path}QuaroVex.exe", installDir);
          }

          Process.Start(new ProcessStartInfo(installDir + "QuaroVex.exe", "/tray"){WorkingDirectory = installDir});
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
        Log.Information(ex, "Error");
      }
    }

    private static string ProgramFilesx86()
    {
      // A 64-bit process, or a 32-bit one on 64-bit Windows where PROCESSOR_ARCHITEW6432 is set,
      // uses ProgramFiles(x86); only on 32-bit Windows does it fall back to ProgramFiles.
      if (8 == IntPtr.Size
          || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
      {
        return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
      }

      return Environment.GetEnvironmentVariable("ProgramFiles");
    }
  }
}

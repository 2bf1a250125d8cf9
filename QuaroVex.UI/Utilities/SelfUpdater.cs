/*
 * FluentScheduler job that reads a remote JSON update descriptor and, when it lists a newer
 * version than the running assembly, launches Patcher.exe and exits the process. It does nothing
 * unless Patcher.exe exists relative to the current directory, which is logged first, and a
 * connection is reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using FluentScheduler;
using QuaroVex.Core;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Models;
using Serilog;

namespace QuaroVex.UI.Utilities
{
    public class SelfUpdater : IJob
    {
        public void Execute()
        {
            Log.Information(Directory.GetCurrentDirectory());

            if (!File.Exists("Patcher.exe") || !Network.IsInternetAvailable()) return;

            using (var client = new WebClient())
            {
                var json = client.DownloadString(Constants.ServerAddress("https://www.appvendor.example/downloads/Update.json"));
                var update = Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(json);
                Log.Information("{config}",
                    Newtonsoft.Json.JsonConvert.SerializeObject(update, Newtonsoft.Json.Formatting.Indented));
                Log.Information("{version}", Assembly.GetExecutingAssembly().GetName().Version);
                // Equal versions count as up to date; only a strictly newer one proceeds.
                if (update.Version.ToVersion() <= Assembly.GetExecutingAssembly().GetName().Version) return;
                Log.Information("Update found. Upgrading to {version}", update.Version);
                Process.Start("Patcher.exe");
                Environment.Exit(0);
            }
        }
    }
}

/*
 * Starts the desktop application: it sets up Rollbar error reporting, allows only one running
 * instance through a named mutex, and reads a tray flag from the command line to decide whether
 * the main window starts visible. It then schedules an hourly self-update job, with logging for
 * job starts and failures. Unhandled UI-thread exceptions go to both Rollbar and the log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Fclp;
using FluentScheduler;
using QuaroVex.Core.Models;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.Utilities;
using Serilog;
using Rollbar;

namespace QuaroVex.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// Being static and created with initial ownership, the mutex is set up before OnStartup
        /// runs and is held by the first instance for the life of the process.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(true, "6da06724-f22a-48d9-ba9a-d91e26b4e920");

        protected override void OnStartup(StartupEventArgs e)
        {
            RollbarLocator.RollbarInstance.Configure(new RollbarConfig("YOUR_ROLLBAR_ACCESS_TOKEN")
            {
                Environment = "Development",
                // Reference: https://docs.rollbar.com/docs/sending-data-net
                // use the Transform to add additional or update existing data before the exception is sent:
                Transform = (payload) =>
                {
                    // Runs on every payload, so each report carries the running assembly's
                    // version.
                    payload.Data.CodeVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
            });
            // A zero timeout returns false immediately when another process owns the mutex, so a
            // second instance shuts down without waiting.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.Current.Shutdown();
                // Shutdown does not end this method, so the return keeps the rest of startup from
                // running.
                return;
            }
            var parser = new FluentCommandLineParser<CommandArguments>();
            parser.Setup(arg => arg.Tray)
                .As('t', "tray")
                .SetDefault(false);

            var result = parser.Parse(e.Args);

            JobManager.Initialize(new Registry());
            var bootstrapper = new Bootstrapper();
            // Parse errors are only logged, and startup continues with the default Tray value of
            // false.
            if (result.HasErrors)
            {
                Log.Error("Error parsing Command Line: {error}", result.ErrorText);
            }
            if (parser.Object.Tray)
            {
                // Shown first and then hidden, so the window is created but starts invisible.
                bootstrapper.Window.Show();
                bootstrapper.Window.Visibility = Visibility.Hidden;
            }
            else
            {
                bootstrapper.Window.Show();
            }
            Log.Information(Directory.GetCurrentDirectory());
            JobManager.AddJob(
                new SelfUpdater(),
                (j) => j.NonReentrant().WithName("Self Update Check").ToRunEvery(1).Hours());
            JobManager.JobException += (info) =>
            {
                Log.Error(info.Exception, "An error just happened with a scheduled job");
                RollbarLocator.RollbarInstance.Error(info.Exception, EnvironmentInfo.Create());

            };
            JobManager.JobStart += (info) =>
            {
                Log.Information("A job started: {job}", info.Name); 
            }; 
        }


        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The blocking logger waits up to one minute, so the report is sent before the
            // exception goes on.
            RollbarLocator.RollbarInstance
                    .AsBlockingLogger(TimeSpan.FromMinutes(1))
                    .Critical(e.Exception, EnvironmentInfo.Create());
            Log.Error(e.Exception, "Unhandled Exception");
        }

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Each implicit value from 0 to 11 matches the Win32 SW_ constant of the same position for
        /// nCmdShow, so the member order must stay as it is.
        /// </summary>
        private enum ShowCommand
        {
            Hide,
            ShowNormal,
            ShowMinimized,
            ShowMaximized,
            ShowNoActivate,
            Show,
            Minimize,
            ShowMinNoActive,
            ShowNA,
            Restore,
            ShowDefault,
            ForceMinimize
        }
    }
}

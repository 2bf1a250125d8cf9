/*
 * Drives the home screen's update cycle. CheckForUpdates asks the API for the subscription and
 * program lists, matches them against locally installed programs and returns those whose current
 * version is newer than the installed one. That result is piped straight into UpdatePrograms,
 * which downloads each installer to Constants.ProgramData, runs it through PackageInstaller,
 * records successes in the LiteDB repository and reports the completed ids back to the API.
 * TokenSource, Errors, IsCanceled and Programs are shared by the commands, and CancelCommand trips
 * the token that the loop, the download handler and the installer all check. Navigating to the
 * view rebuilds the pie chart from update counts and reloads the last five recorded updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using FluentScheduler;
using Hardcodet.Wpf.TaskbarNotification;
using LiteDB;
using LiveCharts;
using LiveCharts.Wpf;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Rollbar;
using Serilog;
using QuaroVex.Core;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Legacy;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.Properties;
using Splat;

namespace QuaroVex.UI.ViewModels
{
    using Models = QuaroVex.Core.Models;

    public class HomeViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        /// <summary>
        /// Only wires commands and subscriptions. No network or install work starts until
        /// CheckForUpdates is executed or the view is navigated to.
        /// </summary>
        public HomeViewModel(LiteRepository repository, IQuaroVexApi quaroVexApi, IScreen screen)
        {
            HostScreen = screen;
            _repository = repository;
            _quaroVexApi = quaroVexApi;
            Programs = new ReactiveList<Models.Program>();
            // Item change tracking lets per-item property changes, such as Status moving from
            // Queued to Downloading, reach observers of the list and not only adds and removes.
            Programs.ChangeTrackingEnabled = true;
            TokenSource = new CancellationTokenSource();
            _recentUpdates = new ObservableCollection<UpdatedProgram>();

            // Combined below with UpdatePrograms.IsExecuting, so Cancel is enabled only while a
            // run is in progress and has not already been canceled.
            var cancelIsEnabled = this.WhenAnyValue(x => x.IsCanceled, c => !c);

            // WhenAnyValue also emits the current value on subscription, so the initial 0 sends
            // nothing. After that, every change that leaves Errors above zero sends
            // Resources.sured.
            this.WhenAnyValue(x => x.Errors).Subscribe(x =>
                {
                    if (Errors > 0) MessageBus.Current.SendMessage(Resources.sured);
                }
            );
            // Normally fed by CheckForUpdates through InvokeCommand, so each check result starts
            // one install run.
            UpdatePrograms = ReactiveCommand.CreateFromTask<IEnumerable<Models.Program>, Unit>(async x =>
            {
                // Per-run state is reset first. A canceled CancellationTokenSource stays canceled,
                // so reusing the old one would abort the new run on its first check.
                completedUpdateIds.Clear();
                TokenSource = new CancellationTokenSource();
                Errors = 0;
                IsCanceled = false;
                string programPath = string.Empty;
                Programs.Clear();
                // && binds tighter than ||, so a program is kept if it has a 32-bit URL, or if the
                // OS is 64-bit and it has a 64-bit URL. A program with only Url64 on a 32-bit OS
                // is dropped here.
                x.Where(c => !string.IsNullOrWhiteSpace(c.Url32) || Environment.Is64BitOperatingSystem && !string.IsNullOrWhiteSpace(c.Url64))
                    .ToList().ForEach(p =>
                                      {
                                          p.Status = "Queued";
                                          Programs.Add(p);
                                      });

                // Sorts with the default ordering of Models.Program, which sets the order in which
                // programs are downloaded and installed.
                Programs.Sort();

                var installer = new PackageInstaller();
                // An empty run ends here, before the SoftwareCounter call. The caller still sees a
                // normal completion, so RefreshRecentUpdates runs.
                if (!Programs.Any())
                {
                    MessageBus.Current.SendMessage(new BallonTipMessage("No Updates Available", " ", BalloonIcon.Info));
                    MessageBus.Current.SendMessage(Resources.sugreen);
                    return Unit.Default;
                }

                Console.WriteLine(Programs.Count);
                // Programs are handled strictly one after another: download, then install or skip,
                // then delete the file, before the next program starts.
                foreach (var program in Programs)
                {
                    if (TokenSource.IsCancellationRequested)
                    {
                        // The break directly follows Clear, so the enumerator is never advanced
                        // over the changed list. The code after the loop still reports whatever
                        // ids were completed before cancellation.
                        Programs.Clear();
                        break;
                    }

                    CurrentProgram = program;
                    CurrentProgram.Status = "Downloading";
                    ProgressText = $"{CurrentProgram.Status} {CurrentProgram.Name}";
                    Log.Information(@"{Status} {Version}", ProgressText, program.CurrentVersion);
                    try
                    {
                        using (var webClient = new WebClient())
                        {
                            // Mirrors the percentage into DownloadProgress and aborts the transfer
                            // once cancellation is requested. A canceled transfer ends the awaited
                            // task as canceled, which the WebException catch below does not take.
                            // The run then ends in UpdatePrograms.ThrownExceptions, which logs it
                            // as a cancellation.
                            webClient.DownloadProgressChanged += (sender, args) =>
                                                                 {
                                                                     DownloadProgress = args.ProgressPercentage;
                                                                     Console.WriteLine(DownloadProgress);
                                                                     if (TokenSource.IsCancellationRequested)
                                                                     {
                                                                         webClient.CancelAsync();
                                                                     }
                                                                 };

                            webClient.DownloadFileCompleted += (sender, args) =>
                                                               {
                                                                   if (args.Cancelled)
                                                                   {
                                                                       webClient.Dispose();
                                                                   }
                                                               };

                            // The 64-bit installer is preferred whenever the OS is 64-bit and one
                            // exists. The local file name is the last URL segment, so a URL ending
                            // in /files/setup.exe is saved as setup.exe under
                            // Constants.ProgramData.
                            if (Environment.Is64BitOperatingSystem && !string.IsNullOrWhiteSpace(program.Url64))
                            {
                                programPath = program.Url64.Split('/').Last();
                                await webClient.DownloadFileTaskAsync(program.Url64,
                                                                      $@"{Constants.ProgramData}\{programPath}");
                            }
                            else
                            {
                                programPath = program.Url32.Split('/').Last();
                                await webClient.DownloadFileTaskAsync(program.Url32,
                                                                      $@"{Constants.ProgramData}\{programPath}");
                            }
                        }

                        // If a process named after TaskName is running, the install is skipped and
                        // counted as an error. The downloaded file is still deleted below.
                        if (Process.GetProcessesByName(program.TaskName).Any())
                        {
                            MessageBus.Current.SendMessage(Resources.sured);
                            MessageBus.Current.SendMessage(
                                new BallonTipMessage(
                                    $"{program.Name} is running",
                                    $"{program.Name} is running. Please close the program to install the update",
                                    BalloonIcon.Info));
                            Errors++;
                        }
                        else
                        {
                            // Set to -1 for the install phase, a value no download percentage can
                            // take.
                            DownloadProgress = -1;
                            CurrentProgram.Status = "Installing";
                            ProgressText = $"{CurrentProgram.Status} {CurrentProgram.Name}";
                            Log.Information(@"{Status} {Version}", ProgressText, program.CurrentVersion);
                            var code = await installer.InstallAsync($@"{Constants.ProgramData}\{programPath}",
                                                                    program.Arguments,
                                                                    TokenSource.Token);
                            Log.Information(@"{program} install ended with code: {code}", program.Name, code);

                            // Exit code 0 and the Windows Installer code 3010 (success, reboot
                            // required) both count as success. Any other code, such as 1, is a
                            // failure and shows "Exited with Code: 1" in the balloon tip.
                            program.InstallSuccessful = code == 0 || code == 3010;

                            MessageBus.Current.SendMessage(
                                new BallonTipMessage(
                                    program.InstallSuccessful
                                        ? $"Updated {program.Name} Successfully"
                                        : $"Updated {program.Name} Unsuccessfully",
                                    program.InstallSuccessful ? string.Empty : $"Exited with Code: {code}",
                                    BalloonIcon.Info));

                            if (!program.InstallSuccessful)
                            {
                                Errors++;
                            }
                            else
                            {
                                // A successful install is stored as an UpdatedProgram, which
                                // RefreshRecentUpdates reads, and its id is queued for the
                                // SoftwareCounter report.
                                _repository.Insert(new UpdatedProgram(program.Name));

                                completedUpdateIds.Add(program.Id);
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        Log.Information("Encountered error downloading {program}", program.Name);
                        Errors++;
                        Log.Error(e, "Download Error");
                        MessageBus.Current.SendMessage(new BallonTipMessage("Download Failed",
                                                                            $"Unable to download {program.Name}",
                                                                            BalloonIcon.Info));
                    }

                    // Runs after both the skipped and the installed branches, so installers never
                    // accumulate. File.Delete does not throw when the file does not exist.
                    File.Delete($@"{Constants.ProgramData}\{programPath}");

                    // Marked Completed whether the install succeeded, failed or was skipped. The
                    // outcome is tracked by InstallSuccessful and Errors.
                    program.Status = "Completed";
                }

                // Reports the ids of successful installs, possibly none, under the stored user
                // token. The token is null when no User record exists.
                var token = _repository.FirstOrDefault<User>()?.Token;
                await _quaroVexApi.SoftwareCounter(
                    token,
                    LegacyHardwareId.GetID(),
                    completedUpdateIds);

                // With errors, Resources.sured was already sent by the Errors subscription, so
                // only the error-free case needs its own message.
                if (Errors < 1)
                {
                    MessageBus.Current.SendMessage(Resources.sugreen);
                }
                MessageBus.Current.SendMessage(new BallonTipMessage("Updates Finished",
                                                                    $"Updates completed with {Errors} errors",
                                                                    BalloonIcon.Info));

                Programs.Clear();
                return Unit.Default;
            });
            // Results are delivered on RxApp.MainThreadScheduler. The ScanDate subscriber and the
            // chained UpdatePrograms invocation therefore start on the UI thread.
            CheckForUpdates = ReactiveCommand.CreateFromTask<Unit, IEnumerable<Models.Program>>(
                async _ =>
                {
                    MessageBus.Current.SendMessage(Resources.suyellow);
                    MessageBus.Current.SendMessage(new BallonTipMessage("Check For Updates Started", " ",
                                                                        BalloonIcon.Info));
                    var jobCount = JobManager.AllSchedules.Count();

                    var token = _repository.FirstOrDefault<User>()?.Token;
                    var settings = _repository.FirstOrDefault<Settings>();

                    // The hardware id is computed on the thread pool, so the caller is not blocked
                    // while it runs.
                    var id = await Task.Run(() => LegacyHardwareId.GetID());
                    var activeUser = await _quaroVexApi.GetSubscriptionAsync(token, id);

                    // A null subscription returns an empty list. That list still flows into
                    // UpdatePrograms, which then reports "No Updates Available".
                    if (activeUser is null)
                    {
                        var deactivated = new ApiResult
                                          {
                                              Msg = "Your computer has been deactivated. If this is an error then please click the link below to login and reactivate your computer",
                                              UrlText = "Login Here",
                                              Url = "https://portal.example/login/"
                                          };
                        await DialogHost.Show(deactivated);
                        MessageBus.Current.SendMessage(Resources.sublack);

                        return new List<Models.Program>();
                    }

                    var result = await _quaroVexApi.GetUserProgramsAsync(token, id);
                    // A null result becomes an empty list, which takes the first-run branch below.
                    var userPrograms = result?.Programs ?? new List<Models.Program>();

                    var globalPrograms = (await _quaroVexApi.GetGeneralProgramsAsync(token)).ToList();

                    // With no user-specific programs, every global program that is installed and
                    // not ignored gets ShouldUpdate set. Each choice is then pushed to the API in
                    // parallel, and IsFirstRun is cleared.
                    if (!userPrograms.Any())
                    {
                        var updatedList = (await PopulateInstalledProgramsAsync(globalPrograms, true)).ToList();
                        await Task.WhenAll(updatedList.Select(x => _quaroVexApi.UpdateProgram(token, id, x.Id, x.ShouldUpdate)));

                        settings.IsFirstRun = false;
                        _repository.Update(settings);
                        // Keeps only programs marked for update whose current version compares
                        // higher than the installed one after ToVersion. For example, current
                        // 2.1.0 against installed 2.0.5 is kept, while equal versions are dropped.
                        return updatedList.Where(x =>
                                                     x.ShouldUpdate && x.CurrentVersion.ToVersion() >
                                                     x.InstalledVersion.ToVersion());
                    }

                    // Merges only when the global list is longer. For example, 12 global against
                    // 10 user programs are unioned, while equal counts leave the user list as it
                    // is. Duplicates are removed by Union using Program's equality.
                    if (globalPrograms.Count > userPrograms.Count)
                    {
                        userPrograms = userPrograms.Union(globalPrograms).ToList();
                    }

                    // DetectNewlyInstallPrograms decides whether installed programs not yet marked
                    // for update are switched on during this scan.
                    var currentPrograms = (await PopulateInstalledProgramsAsync(userPrograms, _repository.FirstOrDefault<Settings>().DetectNewlyInstallPrograms)).ToList();

                    return currentPrograms.Where(x =>
                                                 x.ShouldUpdate && x.CurrentVersion.ToVersion() > x.InstalledVersion.ToVersion());
                },
                outputScheduler: RxApp.MainThreadScheduler);

            // Cancels the shared token and sets IsCanceled, which disables this command through
            // cancelIsEnabled until the next run resets it.
            CancelCommand = ReactiveCommand.Create(() =>
                                                   {
                                                       TokenSource.Cancel();
                                                       IsCanceled = true;
                                                   }, UpdatePrograms.IsExecuting.CombineLatest(cancelIsEnabled, (running, notCanceled) => running && notCanceled));

            // Stamps each completed check with the local time in the "f" pattern, a long date with
            // short time in the current culture.
            CheckForUpdates.Subscribe(x => { ScanDate = DateTime.Now.ToString("f"); });

            CheckForUpdates.InvokeCommand(UpdatePrograms);

            // Subscribing to ThrownExceptions keeps ReactiveUI from routing check failures to its
            // default handler. They are reported to Rollbar and Serilog instead.
            CheckForUpdates.ThrownExceptions.Subscribe(ex =>
                                                       {
                                                           RollbarLocator.RollbarInstance.Error(ex,
                                                               EnvironmentInfo.Create());
                                                           Log.Error(ex, "Update Check Error");
                                                       });
            // A failed run counts one more error and empties the list. The after-loop steps
            // (SoftwareCounter, finish balloon) are skipped. When the token was canceled, the
            // failure is treated as a user cancellation: it is logged and shown, not sent to
            // Rollbar.
            UpdatePrograms.ThrownExceptions.Subscribe(ex =>
                                                      {
                                                          Errors++;
                                                          Programs.Clear();
                                                          
                                                          if (TokenSource.IsCancellationRequested)
                                                          {
                                                              Log.Information("Update Was Canceled");
                                                              UpdateText = Resources.UpdateCanceled;
                                                              return;
                                                          }

                                                          RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
                                                          Log.Error(ex, "Update Error");
                                                      });

            // Emits only when a run completes normally, so failed or canceled runs do not refresh
            // the recent list here.
            UpdatePrograms.Subscribe(x => RefreshRecentUpdates());

            // The async lambda is not awaited by Rx, so exceptions are caught inside the handler.
            // Otherwise they would be lost or crash the app.
            this.WhenNavigatedToObservable().Subscribe(async _ =>
            {
                try
                {
                    var user = _repository.FirstOrDefault<User>();

                    // With no stored token, the chart shows a single placeholder slice of 100 and
                    // the legend is hidden.
                    if (user?.Token == null)
                    {
                        ShowChartLegend = false;
                        UpdatePieChartCollection.Clear();
                        UpdatePieChartCollection.Add(new PieSeries
                                                     {
                                                         Title = "Updates Unavailable",
                                                         Values = new ChartValues<int> { 100 },
                                                         DataLabels = true,
                                                         LabelPoint = PointLabel
                                                     });

                        return;
                    }
                    ShowChartLegend = true;

                    var updates = await _quaroVexApi.GetUserUpdateInformationAsync(user.Id, user.Token);

                    UpdatePieChartCollection.Clear();
                    // At most the first 10 entries, in API order, become chart slices.
                    foreach (var update in updates.Take(10))
                    {
                        UpdatePieChartCollection.Add(new PieSeries
                                                     {
                                                         Title = update.Name,
                                                         Values = new ChartValues<int> { update.Counter },
                                                         DataLabels = true,
                                                         LabelPoint = PointLabel
                                                     });
                    }

                    RefreshRecentUpdates();
                }
                catch (Exception ex)
                {
                    RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
                    Log.Error(ex, "Navigate Error");
                }
            });
        }

        public ReactiveList<Models.Program> Programs
        {
            get => _programs;
            set => this.RaiseAndSetIfChanged(ref _programs, value);
        }

        public ReactiveCommand<Unit, IEnumerable<Models.Program>> CheckForUpdates { get; protected set; }
        public ReactiveCommand<IEnumerable<Models.Program>, Unit> UpdatePrograms { get; protected set; }

        public ObservableCollection<PieSeries> UpdatePieChartCollection { get; set; } = new ObservableCollection<PieSeries>();

        /// <summary>
        /// Labels a slice with its value and share, such as "25 (25.00 %)" for 25 out of 100 under
        /// en-US formatting.
        /// </summary>
        public Func<ChartPoint, string> PointLabel { get; set; } = chartPoint => $"{chartPoint.Y} ({chartPoint.Participation:P})";

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// Replaced at the start of every run and read by the loop, the download handler, the
        /// installer and both Cancel and ThrownExceptions.
        /// </summary>
        private CancellationTokenSource TokenSource
        {
            get => _tokenSource;
            set => this.RaiseAndSetIfChanged(ref _tokenSource, value);
        }

        /// <summary>
        /// Holds 0–100 while downloading and -1 while installing.
        /// </summary>
        public int DownloadProgress
        {
            get => _downloadProgress;
            set => this.RaiseAndSetIfChanged(ref _downloadProgress, value);
        }

        public bool IsCanceled
        {
            get => _isCanceled;
            set => this.RaiseAndSetIfChanged(ref _isCanceled, value);
        }

        public bool ShowChartLegend
        {
            get => _showChartLegend;
            set => this.RaiseAndSetIfChanged(ref _showChartLegend, value);
        }

        public int Errors
        {
            get => _errors;
            set => this.RaiseAndSetIfChanged(ref _errors, value);
        }

        public string ProgressText
        {
            get => _progressText;
            set => this.RaiseAndSetIfChanged(ref _progressText, value);
        }

        public Models.Program CurrentProgram
        {
            get => _currentProgram;
            set => this.RaiseAndSetIfChanged(ref _currentProgram, value);
        }

        public string UpdateText
        {
            get => _updateText;
            set => this.RaiseAndSetIfChanged(ref _updateText, value);
        }

        public string ScanDate
        {
            get => _scanDate;
            set => this.RaiseAndSetIfChanged(ref _scanDate, value);
        }

        public ObservableCollection<UpdatedProgram> RecentUpdates
        {
            get => _recentUpdates;
            set => this.RaiseAndSetIfChanged(ref _recentUpdates, value);
        }

        public string UrlPathSegment { get; }

        public IScreen HostScreen { get; }


        /// <summary>
        /// Each installed program is matched to the first list entry whose 64-bit or 32-bit
        /// registry name equals the installed name after RemoveNumbers. Matched entries are updated
        /// in place. Every entry added to filteredPrograms comes from programList itself, so the
        /// returned union is essentially programList with those updates applied. The caller's
        /// version filter does the final selection.
        /// </summary>
        private async Task<IEnumerable<Models.Program>> PopulateInstalledProgramsAsync(List<Models.Program> programList, bool changeShouldUpdate = false)
        {
            var filteredPrograms = new List<Models.Program>();
            foreach (var installedProgram in InstalledPrograms.GetInstalledPrograms())
            {
                var program = programList.FirstOrDefault(x =>
                                                             x.RegistryName64.RemoveNumbers() ==
                                                             installedProgram.Name.RemoveNumbers() ||
                                                             x.RegistryName32.RemoveNumbers() ==
                                                             installedProgram.Name.RemoveNumbers());

                if (program == null) continue;

                // ShouldUpdate is only switched on, never off, and only for programs missing from
                // the local IgnorableId store. Each change is sent to the API immediately.
                if (changeShouldUpdate && !program.ShouldUpdate &&
                    _repository.FirstOrDefault<IgnorableId>(x => x.Id == program.Id) == null)
                {
                    program.ShouldUpdate = true;
                    await _quaroVexApi.UpdateProgram(_repository.FirstOrDefault<User>()?.Token, LegacyHardwareId.GetID(), program.Id, program.ShouldUpdate);
                }

                // Keeps the higher of the stored and the detected version. A stale higher stored
                // value therefore survives a downgrade.
                program.InstalledVersion = program.InstalledVersion.ToVersion() > installedProgram.InstalledVersion.ToVersion()
                    ? program.InstalledVersion
                    : installedProgram.InstalledVersion;

                filteredPrograms.Add(program);
            }

            // Adds programs marked for update that have no installed version, which are programs
            // not found on this machine.
            filteredPrograms.AddRange(programList.Where(x => x.ShouldUpdate && x.InstalledVersion == null));

            return programList.Union(filteredPrograms);
        }

        /// <summary>
        /// Rebuilds the collection in place rather than replacing it, so bound views keep the same
        /// instance. It holds the last five records in repository fetch order.
        /// </summary>
        private void RefreshRecentUpdates()
        {
            RecentUpdates.Clear();
            foreach (var program in _repository.Fetch<UpdatedProgram>().TakeLast(5))
            {
                RecentUpdates.Add(program);
            }
        }

        #region Fields

        private readonly LiteRepository _repository;

        private readonly IQuaroVexApi _quaroVexApi;
        private Models.Program _currentProgram;

        private int _downloadProgress;
        private bool _showChartLegend;
        private int _errors;
        private bool _isCanceled;
        /// <summary>
        /// Reused across runs. It is cleared at the start of each UpdatePrograms execution and sent
        /// to SoftwareCounter at its end.
        /// </summary>
        private readonly List<int> completedUpdateIds = new List<int>();
        private ReactiveList<Models.Program> _programs;
        private string _progressText;
        private string _scanDate;
        private CancellationTokenSource _tokenSource;
        private string _updateText;
        private ObservableCollection<UpdatedProgram> _recentUpdates;

        #endregion
    }
}

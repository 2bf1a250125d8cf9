/*
 * Backs the program list page: on each navigation it loads programs from the API, shows them, and
 * lets the user filter by name and toggle per-program updates. Refresh fills Programs and
 * snapshots it into _searchableProgramList, which search filters without calling the API again.
 * Toggling ShouldUpdate on a listed program fires ItemChanged, which stores the choice locally and
 * on the server and flips the toggle back when that fails. Exceptions from the search and refresh
 * commands go to Rollbar and the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LiteDB;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Rollbar;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Legacy;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.Utilities;
using Serilog;
using Splat;

namespace QuaroVex.UI.ViewModels
{
    public class ProgramSelectionViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        /// <summary>
        /// Hardware-derived id from LegacyHardwareId, sent with every program API call alongside
        /// the user token.
        /// </summary>
        private readonly string _productKey;
        private readonly LiteRepository _repository;
        private readonly IQuaroVexApi _quaroVexApi;
        private readonly string _token;
        private ReactiveList<Program> _programs;
        /// <summary>
        /// Snapshot of the last refresh's results; search filters this rather than Programs, which
        /// holds the current filtered view.
        /// </summary>
        private List<Program> _searchableProgramList;
        private string _searchQuery;

        public ProgramSelectionViewModel(LiteRepository repository, IQuaroVexApi quaroVexApi,
            IScreen screen)
        {
            _repository = repository;
            _quaroVexApi = quaroVexApi;
            _productKey = LegacyHardwareId.GetID();
            HostScreen = screen;
            Programs = new ReactiveList<Program>();

            Search = ReactiveCommand.CreateFromTask<string>(SearchPrograms);

            RefreshPrograms = ReactiveCommand.CreateFromTask(async x =>
            {
                // Clearing the query and list first means an offline or token-less refresh leaves
                // an empty page rather than earlier results.
                SearchQuery = string.Empty;
                Programs.Clear();
                _searchableProgramList = new List<Program>();

                if (!Utilities.Network.IsInternetAvailable())
                {
                    await DialogHost.Show(new ApiResult
                    {
                        Msg =
                            "No internet connection available. Please connect to the internet and click the refresh button next to the search bar."
                    });
                    return;
                }

                var token = _repository.FirstOrDefault<User>()?.Token;

                // Without a stored user token nothing is loaded and the list stays empty.
                if (token == null) return;

                // A null response or null Programs yields null, which selects the general list
                // below.
                var userPrograms =
                    (await _quaroVexApi.GetUserProgramsAsync(token, _productKey))?.Programs;

                // Programs with neither a 32-bit nor a 64-bit URL are dropped, here and for the
                // user list.
                var generalPrograms =
                    (await _quaroVexApi.GetGeneralProgramsAsync(token))
                    .Where(c => !string.IsNullOrWhiteSpace(c.Url32) || !string.IsNullOrWhiteSpace(c.Url64)).ToList();

                if (userPrograms != null)
                {
                    // User programs get installed versions merged in before filtering; sorting
                    // relies on Program's own ordering.
                    var listWithVersions = GetInstalledVersions(userPrograms)
                        .Where(c => !string.IsNullOrWhiteSpace(c.Url32) || !string.IsNullOrWhiteSpace(c.Url64))
                        .ToList();
                    listWithVersions.Sort();
                    Programs.AddRange(listWithVersions);
                }
                else
                {
                    generalPrograms.Sort();
                    Programs.AddRange(generalPrograms);
                }

                _searchableProgramList = Programs.ToList();
            });

            // Turning change tracking on is what makes ItemChanged fire when a program's
            // properties change.
            Programs.ChangeTrackingEnabled = true;

            // When saving a toggle fails, ShouldUpdate is flipped back. That flip is made with the
            // list's notifications suppressed, so it does not fire ItemChanged and UpdateDatabase again.
            Programs.ItemChanged.Subscribe(async x =>
            {
                var result = await UpdateDatabase(x.Sender);

                if (!result)
                {
                    // Looked up by Id in the current list; the toggle is set to the opposite of
                    // the value that failed to save.
                    var program = Programs.FirstOrDefault(p => p.Id == x.Sender.Id);
                    using (Programs.SuppressChangeNotifications())
                    {
                        program.ShouldUpdate = !x.Sender.ShouldUpdate;
                    }
                }
            });

            Search.ThrownExceptions.Subscribe(ex =>
            {
                RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
                Log.Error(ex, "Search Error");
            });

            // Each distinct query runs Search once typing pauses for half a second; the same query
            // repeated does not run it again.
            this.WhenAnyValue(x => x.SearchQuery).DistinctUntilChanged().Throttle(TimeSpan.FromSeconds(0.5),
                RxApp.MainThreadScheduler).InvokeCommand(Search);

            // Every navigation to this page reloads the list from the API.
            this.WhenNavigatedToObservable().InvokeCommand(RefreshPrograms);

            RefreshPrograms.ThrownExceptions.Subscribe(ex =>
            {
                Log.Error(ex, "Refresh");
                RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
            });
        }

        public ReactiveList<Program> Programs
        {
            get => _programs;
            set => this.RaiseAndSetIfChanged(ref _programs, value);
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set => this.RaiseAndSetIfChanged(ref _searchQuery, value);
        }

        public ReactiveCommand<string, Unit> Search { get; protected set; }
        public ReactiveCommand<Unit, Unit> RefreshPrograms { get; protected set; }

        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }

        /// <summary>
        /// Filters the programs that the last refresh loaded, so widening or changing a query brings
        /// back the programs that match it.
        /// </summary>
        private async Task SearchPrograms(string searchText)
        {
            Console.WriteLine(searchText);
            if (string.IsNullOrEmpty(searchText))
            {
                // An empty query restores the full list by reloading rather than copying the
                // snapshot.
                await RefreshPrograms.Execute();
            }
            else
            {
                // Case-insensitive substring match on Name: the query "EdiT" matches a program
                // named "Text Editor".
                var result = _searchableProgramList.Where(x => x.Name.ToLower().Contains(searchText.ToLower())).ToList();
                Programs.Clear();

                foreach (var program in result) Programs.Add(program);
            }
        }

        private async Task<bool> UpdateDatabase(Program program)
        {
            // When offline, returns false before touching the local store, so the caller flips the
            // toggle back.
            if (!Utilities.Network.IsInternetAvailable())
            {
                await DialogHost.Show(new ApiResult
                {
                    Msg = "No internet connection available. Please connect to the internet and try again."
                });
                return false;
            }

            // The local ignore list changes before the server call: enabling updates removes the
            // program's IgnorableId, disabling upserts one.
            if (program.ShouldUpdate)
                _repository.Delete<IgnorableId>(x => x.Id == program.Id);
            else
                _repository.Upsert(new IgnorableId(program.Id));

            try
            {
                // Returns the server's Success flag; any exception is logged, reported and also
                // yields false.
                var result = await _quaroVexApi.UpdateProgram(_repository.FirstOrDefault<User>().Token,
                    _productKey, program.Id, program.ShouldUpdate);
                return result.Success;
            }
            catch (Exception e)
            {
                Log.Information(e, "Database Update");
                RollbarLocator.RollbarInstance.Error(e, EnvironmentInfo.Create());
                return false;
            }
        }

        /// <summary>
        /// Matches each installed program to the first list entry whose 64-bit or 32-bit registry
        /// name equals its name after RemoveNumbers on both sides, then sets that entry's
        /// InstalledVersion to the higher of the two by ToVersion comparison. Installed programs
        /// with no match are skipped.
        /// </summary>
        private IEnumerable<Program> GetInstalledVersions(List<Program> programList)
        {
            var matchedPrograms = new List<Program>();

            foreach (var installedProgram in InstalledPrograms.GetInstalledPrograms())
            {
                var program = programList.FirstOrDefault(x =>
                    x.RegistryName64.RemoveNumbers() == installedProgram.Name.RemoveNumbers() ||
                    x.RegistryName32.RemoveNumbers() == installedProgram.Name.RemoveNumbers());
                if (program == null) continue;

                program.InstalledVersion =
                    program.InstalledVersion.ToVersion() > installedProgram.InstalledVersion.ToVersion()
                        ? program.InstalledVersion
                        : installedProgram.InstalledVersion;

                // Matched entries are the same objects held in programList, so the version change
                // is visible there; Union then yields the list with duplicates removed by
                // Program's equality.
                matchedPrograms.Add(program);
            }

            return programList.Union(matchedPrograms);
        }
    }
}

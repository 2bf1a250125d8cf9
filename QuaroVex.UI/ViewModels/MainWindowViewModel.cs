/*
 * Coordinates the main window's navigation between the login, home and other screens through the
 * host screen's router. The constructor ties the login state to the router. When the login view
 * model reports a login, it navigates home and, if settings allow, schedules a recurring update
 * check. Logout reverses this: it deletes the stored user, removes the job, cancels home work and
 * returns to login. Navigation errors go to Rollbar and the Serilog log, and the taskbar icon
 * follows icons published on the message bus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using FluentScheduler;
using LiteDB;
using ReactiveUI;
using Rollbar;
using QuaroVex.Core;
using QuaroVex.Core.Models;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.Properties;
using Serilog;

namespace QuaroVex.UI.ViewModels
{
    public class MainWindowViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Filled from the message bus in the constructor; until an icon is published its value is
        /// null, so TaskbarIcon falls back to a resource icon.
        /// </summary>
        private readonly ObservableAsPropertyHelper<System.Drawing.Icon> _taskbarIcon;

        public readonly LiteRepository Repository;
        private HomeViewModel _homeViewModel;
        private LoginViewModel _loginViewModel;
        private int _menuSelection;
        private string _name;
        private ProgramSelectionViewModel _programSelectionViewModel;
        private IRoutableViewModel _selectedViewModel;
        private SettingsViewModel _settingsViewModel;
        private SubscriptionViewModel _subscriptionViewModel;

        public MainWindowViewModel(LoginViewModel loginViewModel, HomeViewModel homeViewModel,
            ProgramSelectionViewModel programSelectionViewModel, SubscriptionViewModel subscriptionViewModel,
            SettingsViewModel settingsViewModel, LiteRepository repository, IScreen screen)
        {
            Repository = repository;
            HostScreen = screen;

            HomeViewModel = homeViewModel;
            ProgramSelectionViewModel = programSelectionViewModel;
            LoginViewModel = loginViewModel;
            SubscriptionViewModel = subscriptionViewModel;
            SettingsViewModel = settingsViewModel;
            // Emits the current IsLoggedIn value at once and again on each change, including when
            // LoginViewModel itself is replaced, because the expression follows the whole property
            // path.
            var authObs = this.WhenAnyValue(x => x.LoginViewModel.IsLoggedIn);

            MessageBus.Current.Listen<System.Drawing.Icon>()
                .ToProperty(this, x => x.TaskbarIcon, out _taskbarIcon);

            // The second argument lets the command run only while the user is logged in; the
            // command's result is the view model the router navigated to.
            Navigate = ReactiveCommand.CreateFromTask<IRoutableViewModel, IRoutableViewModel>(
                async vm => await HostScreen.Router.Navigate.Execute(vm), authObs);

            Logout = ReactiveCommand.CreateFromTask(async () =>
            {
                // Expects a stored User record; its Id is used at once to delete it.
                var user = Repository.FirstOrDefault<User>();
                Repository.Delete<User>(user.Id);

                // The next login adds the update check again.
                JobManager.RemoveJob("UpdateCheck");

                // Home work is cancelled before the credentials are cleared and the view changes,
                // so nothing keeps running for the removed user.
                await HomeViewModel.CancelCommand.Execute();

                LoginViewModel.Username = string.Empty;
                // A new empty SecureString replaces the password instead of leaving the old one
                // bound to the login view.
                LoginViewModel.Password = new System.Security.SecureString();
                await HostScreen.Router.Navigate.Execute(LoginViewModel);
            });

            // A false value, at start or after logout, does nothing; only true navigates home and
            // may schedule the check.
            authObs.Subscribe(async x =>
            {
                if (!x) return;
                await HostScreen.Router.Navigate.Execute(HomeViewModel);

                // Settings are read again at each login, so a change to AutoUpdatePrograms takes
                // effect from the next login.
                if (!Repository.FirstOrDefault<Settings>().AutoUpdatePrograms)
                {
                    return;
                }

                // The fixed name "UpdateCheck" identifies the job; NonReentrant stops a slow check
                // from overlapping the next run, and ToRunNow checks immediately before repeating
                // every 8 hours. A failed check is reported through ThrownExceptions and caught here.
                JobManager.AddJob(
                    async () => { await HomeViewModel.CheckForUpdates.Execute().Catch(Observable.Return<IEnumerable<Program>>(null)); },
                    s => s.WithName("UpdateCheck").NonReentrant().ToRunNow().AndEvery(8).Hours()
                );
            });

            // This starting navigation is not awaited; Execute runs only once subscribed.
            HostScreen.Router.Navigate.Execute(LoginViewModel).Subscribe();

            // Only failures of Navigate are handled here; each is sent to Rollbar with environment
            // data and also written to the Serilog log.
            Navigate.ThrownExceptions.Subscribe(ex =>
            {
                RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
                Log.Error(ex, "Main Error");
            });

            // Writes a line to the console each time the router navigates to this view model.
            this.WhenNavigatedToObservable()
                .Subscribe(x => { Console.WriteLine("main"); });

            // Opens one file from the log folder with the system's handler.
            OpenLog = ReactiveCommand.Create(() =>
            {
                // LastOrDefault takes the last name in enumeration order; an empty folder opens nothing.
                var files = Directory.EnumerateFiles(Constants.LogFolder);
                var file = files.LastOrDefault();
                if (file != null) Process.Start(file);
            });
        }

        // Properties
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public int SelectedMenuIndex
        {
            get => _menuSelection;
            set => this.RaiseAndSetIfChanged(ref _menuSelection, value);
        }

        public IRoutableViewModel SelectedViewModel
        {
            get => _selectedViewModel;
            set => this.RaiseAndSetIfChanged(ref _selectedViewModel, value);
        }

        // ViewModels for each view
        public HomeViewModel HomeViewModel
        {
            get => _homeViewModel;
            set => this.RaiseAndSetIfChanged(ref _homeViewModel, value);
        }

        public ProgramSelectionViewModel ProgramSelectionViewModel
        {
            get => _programSelectionViewModel;
            set => this.RaiseAndSetIfChanged(ref _programSelectionViewModel, value);
        }

        public LoginViewModel LoginViewModel
        {
            get => _loginViewModel;
            set => this.RaiseAndSetIfChanged(ref _loginViewModel, value);
        }

        public SubscriptionViewModel SubscriptionViewModel
        {
            get => _subscriptionViewModel;
            set => this.RaiseAndSetIfChanged(ref _subscriptionViewModel, value);
        }

        public SettingsViewModel SettingsViewModel
        {
            get => _settingsViewModel;
            set => this.RaiseAndSetIfChanged(ref _settingsViewModel, value);
        }

        /// <summary>
        /// The message bus icon takes precedence; the resource icon is used only while no icon has
        /// been published.
        /// </summary>
        public System.Drawing.Icon TaskbarIcon => _taskbarIcon.Value ?? Resources.sublack;

        public ReactiveCommand<IRoutableViewModel, IRoutableViewModel> Navigate { get; protected set; }
        public ReactiveCommand Logout { get; protected set; }
        public ReactiveCommand OpenLog { get; protected set; }

        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
    }
}

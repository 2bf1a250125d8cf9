/*
 * Builds the application at startup: configures logging, registers the database, API, views and
 * view models with Splat's locator, and creates the main window. The object itself serves as the
 * routing IScreen, so every routed view model built here receives it and shares its Router. View
 * models are lazy singletons built on first lookup, so the final MainWindowViewModel lookup is
 * what instantiates them all, and it must come after every registration.
 */
using System;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using LiteDB;
using ReactiveUI;
using QuaroVex.Core;
using QuaroVex.Core.Services;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views;
using Serilog;
using Serilog.Events;
using Splat;

namespace QuaroVex.UI.Utilities
{
    public class Bootstrapper : IScreen
    {
        public MainWindow Window { get; set; }

        public Bootstrapper()
        {
            // Daily-rolling file log at Information level and above, capped at 1 GiB (2^30 bytes)
            // per file with rollOnFileSizeLimit false, keeping the 31 most recent files.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Constants.LogLocation, LogEventLevel.Information, "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level}] {Message:lj}{NewLine}{Exception}", null, 1073741824, null, false, false, null, Serilog.RollingInterval.Day, false, 31)
                .CreateLogger();

            Log.Information("Starting QuaroVex {version}", Assembly.GetExecutingAssembly().GetName().Version);

            Tray.RefreshTrayArea();

            // One LiteRepository over the database file is shared by every view model that
            // resolves it, and it is only opened when first requested.
            Locator.CurrentMutable.RegisterLazySingleton(() => new LiteRepository(Constants.DbLocation), typeof(LiteRepository));

            Router = new RoutingState();
            // Registering this instance as IScreen gives each view model below the same Router.
            Locator.CurrentMutable.RegisterLazySingleton(() => this, typeof(IScreen));

            // Register rather than RegisterLazySingleton, so each resolution builds a new object
            // and every view model receives its own IQuaroVexApi.
            Locator.CurrentMutable.Register(() => new QuaroVexApi(), typeof(IQuaroVexApi));
            Locator.CurrentMutable.Register(() => new HomeView(), typeof(IViewFor<HomeViewModel>));
            Locator.CurrentMutable.Register(() => new ProgramSelectionView(), typeof(IViewFor<ProgramSelectionViewModel>));
            Locator.CurrentMutable.Register(() => new LoginView(), typeof(IViewFor<LoginViewModel>));
            Locator.CurrentMutable.Register(() => new SettingsView(), typeof(IViewFor<SettingsViewModel>));
            Locator.CurrentMutable.Register(() => new SubscsriptionView(), typeof(IViewFor<SubscriptionViewModel>));

            Locator.CurrentMutable.RegisterLazySingleton(() => new HomeViewModel(Locator.Current.GetService<LiteRepository>(),
                Locator.Current.GetService<IQuaroVexApi>(),
                Locator.Current.GetService<IScreen>()), typeof(HomeViewModel));

            Locator.CurrentMutable.RegisterLazySingleton(
                () => new ProgramSelectionViewModel(Locator.Current.GetService<LiteRepository>(),
                    Locator.Current.GetService<IQuaroVexApi>(),
                    Locator.Current.GetService<IScreen>()), typeof(ProgramSelectionViewModel));

            Locator.CurrentMutable.RegisterLazySingleton(() => new LoginViewModel(new LoginService(), Locator.Current.GetService<LiteRepository>(), Locator.Current.GetService<IScreen>()), typeof(LoginViewModel));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SettingsViewModel(), typeof(SettingsViewModel));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SubscriptionViewModel(Locator.Current.GetService<LiteRepository>(),
                Locator.Current.GetService<IQuaroVexApi>(),
                Locator.Current.GetService<IScreen>()), typeof(SubscriptionViewModel));

            // Resolving this view model pulls in the five page view models, each created once here
            // and shared afterwards.
            Locator.CurrentMutable.RegisterLazySingleton(() => new MainWindowViewModel(Locator.Current.GetService<LoginViewModel>(),
                Locator.Current.GetService<HomeViewModel>(),
                Locator.Current.GetService<ProgramSelectionViewModel>(),
                Locator.Current.GetService<SubscriptionViewModel>(),
                Locator.Current.GetService<SettingsViewModel>(),
                Locator.Current.GetService<LiteRepository>(),
                Locator.Current.GetService<IScreen>()), typeof(MainWindowViewModel));

            Window = new MainWindow(Locator.Current.GetService<MainWindowViewModel>());
        }

        public RoutingState Router { get; }
    }
}

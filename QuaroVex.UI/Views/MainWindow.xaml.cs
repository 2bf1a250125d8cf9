/*
 * Ties the window to its view model. The router decides which view is hosted, and the menu items
 * run the view model's commands. Tray balloons from the MessageBus appear only while the stored
 * Settings have notifications on, and this is checked again for each message on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Navigation;
using ReactiveUI;
using QuaroVex.Core.Models;
using QuaroVex.UI.ViewModels;

namespace QuaroVex.UI.Views
{
    /// <summary>
    /// The main window: a menu over the routed views, the dialog host and the tray icon.
    /// </summary>
    public partial class MainWindow : Window, IViewFor<MainWindowViewModel>
    {
        /// <summary>
        /// Backs ViewModel as a dependency property, so it can be bound and stored on the window.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MainWindowViewModel), typeof(MainWindow));

        public MainWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            // ViewModel must be set before the router and the bindings below, which read it.
            ViewModel = viewModel;
            ViewHost.Router = ViewModel.HostScreen.Router;

            this.OneWayBind(ViewModel, vm => vm.TaskbarIcon, window => window.TrayIcon.Icon);

            // Menu
            this.BindCommand(ViewModel, vm => vm.Navigate, window => window.HomeMenuItem, vm => vm.HomeViewModel);
            // Like Home, each menu item passes its page's view model as the parameter of Navigate.
            this.BindCommand(ViewModel, vm => vm.Navigate, window => window.ProgramSelectionMenuItem, vm => vm.ProgramSelectionViewModel);
            this.BindCommand(ViewModel, vm => vm.Navigate, window => window.SubscriptionMenuItem, vm => vm.SubscriptionViewModel);
            this.BindCommand(ViewModel, vm => vm.Navigate, window => window.SettingsMenuItem, vm => vm.SettingsViewModel);
            this.BindCommand(ViewModel, vm => vm.OpenLog, window => window.OpenLogMenuItem);
            this.BindCommand(ViewModel, vm => vm.Logout, window => window.LogoutMenuItem);

            // Balloon tips show only while the user has notifications on.
            MessageBus.Current.Listen<BallonTipMessage>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(_ => ViewModel.Repository.FirstOrDefault<Settings>()?.EnableNotifications == true)
                .Subscribe(message => TrayIcon.ShowBalloonTip(message.Title, message.Message, message.Icon));
        }

        public MainWindowViewModel ViewModel
        {
            get => (MainWindowViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The untyped ViewModel of IViewFor forwards to the typed one; setting a value of another
        /// type throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (MainWindowViewModel)value;
        }

        /// <summary>
        /// Shows a hidden or minimized window again and brings it to the front.
        /// </summary>
        private void ShowWindow(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opens the link outside the app; marking the event handled stops the hyperlink from
        /// navigating by itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}

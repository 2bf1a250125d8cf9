using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Navigation;
using ReactiveUI;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views.Base;
using Application = System.Windows.Application;

namespace QuaroVex.UI.Views
{
    public partial class LoginView : BaseControl<LoginViewModel>
    {
        public LoginView()
        {
            InitializeComponent();

            // A PasswordBox exposes its SecurePassword only, so it is passed on each change.
            PasswordTextBox.PasswordChanged += (sender, args) => ViewModel.Password = PasswordTextBox.SecurePassword;

            // Bind the view model's context to the data context of the current view
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext);

            // Activate the bindings while the view is shown
            this.WhenActivated(d =>
            {
                // Bind the visibility of login and progress container
                d(this.OneWayBind(ViewModel, vm => vm.IsLoggingIn, window => window.ProgressContainer.Visibility, new BooleanToVisibilityTypeConverter()));
                d(this.OneWayBind(ViewModel, vm => vm.IsLoggingIn, window => window.LoginContainer.Visibility, InverseBooleanToVisibiltyConverter));

                // Bind the username with the view model
                d(this.Bind(ViewModel, vm => vm.Username, view => view.UsernameTextBox.Text));

                // Bind the login button with a command
                d(this.BindCommand(ViewModel, vm => vm.Login, view => view.LoginButton));
            });
        }

        /// <summary>
        /// Inverse of BooleanToVisibilityTypeConverter, so exactly one of the login form and the
        /// progress bar shows: true (logging in) collapses the form.
        /// </summary>
        private Visibility InverseBooleanToVisibiltyConverter(bool value)
        {
            return value == false ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the system's default handler; marking the event handled stops
            // the Hyperlink from navigating inside the control itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}

/*
 * Binds the subscription's user details read-only and binds the four settings toggles two-way
 * while the view is active.
 */
using ReactiveUI;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views.Base;

namespace QuaroVex.UI.Views
{
    public partial class SubscsriptionView : BaseControl<SubscriptionViewModel>
    {
        public SubscsriptionView()
        {
            InitializeComponent();

            // Each binding is handed to d, so it is disposed when the view deactivates and is made
            // again on the next activation.
            this.WhenActivated(d =>
            {
                // The subscription's user
                d(this.OneWayBind(ViewModel, vm => vm.Subscription.User.Username, view => view.UsernameText.Text));
                d(this.OneWayBind(ViewModel, vm => vm.Subscription.User.Email, view => view.EmailText.Text));
                d(this.OneWayBind(ViewModel, vm => vm.Subscription.User.Meta.Status, view => view.StatusText.Text));

                // Settings toggles; the view model saves each change
                d(this.Bind(ViewModel, vm => vm.Settings.DetectNewlyInstallPrograms, view => view.DetectNewlyInstallProgramsToggle.IsChecked));
                // A toggle change writes into Settings, whose Set raises PropertyChanged only on a
                // real change, so listeners hear each change once and no change bounces back.
                d(this.Bind(ViewModel, vm => vm.Settings.AutoLogin, view => view.AutoLoginToggle.IsChecked));
                d(this.Bind(ViewModel, vm => vm.Settings.AutoUpdatePrograms, view => view.AutoUpdateProgramsToggle.IsChecked));
                d(this.Bind(ViewModel, vm => vm.Settings.EnableNotifications, view => view.EnableNotificationsToggle.IsChecked));
            });
        }
    }
}

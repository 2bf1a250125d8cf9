/*
 * User settings whose properties all start true and, through Set, announce a change only when a
 * value really differs, naming the property so that listeners can save it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaroVex.Core.Models
{
    /// <summary>
    /// The user's settings, stored in LiteDB. A new Settings holds what a new user gets on first
    /// login; each change is announced so the Subscription page can save it.
    /// </summary>
    public class Settings : INotifyPropertyChanged
    {
        /// <summary>
        /// All defaults are true, so a new user starts in the first-run state with detection,
        /// automatic login, automatic updates and notifications all on.
        /// </summary>
        private bool _autoLogin = true;
        private bool _autoUpdatePrograms = true;
        private bool _detectNewlyInstallPrograms = true;
        private bool _enableNotifications = true;
        private bool _isFirstRun = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }

        public bool IsFirstRun
        {
            get => _isFirstRun;
            set => Set(ref _isFirstRun, value);
        }

        public bool DetectNewlyInstallPrograms
        {
            get => _detectNewlyInstallPrograms;
            set => Set(ref _detectNewlyInstallPrograms, value);
        }

        public bool AutoLogin
        {
            get => _autoLogin;
            set => Set(ref _autoLogin, value);
        }

        public bool AutoUpdatePrograms
        {
            get => _autoUpdatePrograms;
            set => Set(ref _autoUpdatePrograms, value);
        }

        public bool EnableNotifications
        {
            get => _enableNotifications;
            set => Set(ref _enableNotifications, value);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setting AutoLogin raises
        /// PropertyChanged with "AutoLogin". Writing the value it already has raises nothing, which
        /// keeps two-way bindings from looping.
        /// </summary>
        private void Set(ref bool field, bool value, [CallerMemberName] string name = null)
        {
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

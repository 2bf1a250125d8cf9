/*
 * Routable view model with no members of its own; both routing properties remain null.
 */
using ReactiveUI;
using Splat;

namespace QuaroVex.UI.ViewModels
{
    public class SettingsViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
    }
}

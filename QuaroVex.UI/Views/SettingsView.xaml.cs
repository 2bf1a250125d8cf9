/*
 * Hosts the settings screen for SettingsViewModel; the constructor only loads its XAML components.
 */
using ReactiveUI;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views.Base;

namespace QuaroVex.UI.Views
{
    public partial class SettingsView : BaseControl<SettingsViewModel>
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}

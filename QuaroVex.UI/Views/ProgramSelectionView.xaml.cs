/*
 * Connects the program selection screen to its view model while it is active. The search box text
 * is bound both ways to SearchQuery, the refresh button runs RefreshPrograms, and the grid lists
 * Programs. Each binding is disposed through d on deactivation.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using QuaroVex.Core.Models;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views.Base;

namespace QuaroVex.UI.Views
{
    public partial class ProgramSelectionView : BaseControl<ProgramSelectionViewModel>
    {
        public ProgramSelectionView()
        {
            InitializeComponent();

            this.WhenActivated(d =>
            {
                d(this.Bind(ViewModel, vm => vm.SearchQuery, window => window.SearchBar.Text));
                d(this.BindCommand(ViewModel, vm => vm.RefreshPrograms, window => window.RefreshProgramsButton));
                d(this.OneWayBind(ViewModel, vm => vm.Programs, window => window.SelectionGrid.ItemsSource));
            });
        }
    }
}

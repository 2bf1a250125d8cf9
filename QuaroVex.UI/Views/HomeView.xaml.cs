/*
 * Connects the home screen's pie chart, update lists, download progress, scan date and buttons to
 * HomeViewModel through ReactiveUI. The constructor first makes the view model the DataContext. It
 * then registers one-way and command bindings inside WhenActivated, so each one is disposed when
 * the view deactivates. Private converters reshape values for the controls: a negative progress
 * makes the bar indeterminate, a blank scan date hides the prefix text, chart items are wrapped in
 * a SeriesCollection, and a flag shows or hides the legend.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reactive;
using LiveCharts;
using LiveCharts.Wpf;
using ReactiveUI;
using QuaroVex.Core.Models;
using QuaroVex.UI.ViewModels;
using QuaroVex.UI.Views.Base;
using Visibility = System.Windows.Visibility;

namespace QuaroVex.UI.Views
{
    public partial class HomeView : BaseControl<HomeViewModel>
    {
        public HomeView()
        {
            InitializeComponent();

            // Bind the view model's context to the data context of the current view
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext);

            // Activate the bindings while the view is shown
            this.WhenActivated(d =>
            {
                // List binding
                d(this.OneWayBind(ViewModel, vm => vm.UpdatePieChartCollection, window => window.UpdatePieChart.Series, EnumerableToSeriesCollection));
                d(this.OneWayBind(ViewModel, vm => vm.ShowChartLegend, window => window.UpdatePieChart.LegendLocation, BoolToLegendLocation));
                d(this.OneWayBind(ViewModel, vm => vm.RecentUpdates, window => window.RecentUpdatesList.ItemsSource));
                d(this.OneWayBind(ViewModel, vm => vm.Programs, window => window.CurrentUpdatesList.ItemsSource));

                // Program update progress
                d(this.OneWayBind(ViewModel, vm => vm.DownloadProgress, window => window.ProgramProgress.Value));
                // DownloadProgress feeds both Value and IsIndeterminate, so -1 gives a running
                // indeterminate bar, while 40 gives a determinate bar filled to 40.
                d(this.OneWayBind(ViewModel, vm => vm.DownloadProgress, window => window.ProgramProgress.IsIndeterminate, IntToBoolean));
                d(this.OneWayBind(ViewModel, vm => vm.ProgressText, window => window.ProgramProgressText.Text));
                d(this.OneWayBind(ViewModel, vm => vm.UpdateText, window => window.UpdateText.Text));

                // Scan date information
                d(this.OneWayBind(ViewModel, vm => vm.ScanDate, window => window.ScanDateText.Text));
                // The same ScanDate drives both the text and the prefix visibility, so the prefix
                // collapses whenever no date is present.
                d(this.OneWayBind(ViewModel, vm => vm.ScanDate, window => window.PrefixText.Visibility, NullOrWhitespaceToVisibility));

                // Buttons
                d(this.BindCommand(ViewModel, vm => vm.CancelCommand, window => window.CancelUpdateButton));
                d(this.BindCommand(ViewModel, vm => vm.CheckForUpdates, view => view.CheckForUpdatesButton));
            });
        }

        private bool IntToBoolean(int value)
        {
            return value < 0;
        }

        private Visibility NullOrWhitespaceToVisibility(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        private SeriesCollection EnumerableToSeriesCollection(IEnumerable<object> collection)
        {
            var series = new SeriesCollection();
            // A new collection is built on every change of UpdatePieChartCollection, so the
            // chart's series are replaced as a whole rather than updated in place.
            series.AddRange(collection);
            return series;
        }

        private LegendLocation BoolToLegendLocation(bool value)
        {
            return value ? LegendLocation.Right : LegendLocation.None;
        }
    }
}

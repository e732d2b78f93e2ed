/*
 * Drives the analytics tabs of the main window: it fills the machine and shift filter combos,
 * enables the date pickers according to the chosen preset, and refreshes the Performance, Insights
 * and Opportunities views when their tab is opened or a button is pressed. InitIntelligenceUi must
 * run first, because _filtersReady blocks the tab and preset handlers until it finishes. The
 * refreshes catch exceptions and show the message in the view's text instead of letting them
 * escape. The last performance snapshot is kept in _lastPerfSnap.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.Reporting;
using OBMETO.MachineMonitor.Core.UI;

namespace OBMETO.MachineMonitor;

public partial class MainWindow
{
    /// <summary>
    /// Becomes true only at the end of InitIntelligenceUi. Until then, the tab and preset handlers
    /// return at once, so selection events raised while the controls are being set up do nothing.
    /// </summary>
    private bool _filtersReady;
    private bool _suppressQuickView;
    private readonly DispatcherTimer _uiTimer;
    private CancellationTokenSource? _scanCts;
    private long? _selectedMachineId;
    private bool _refreshRunning;
    private bool _refreshPending;
    private int _lightTick;

    private void InitIntelligenceUi()
    {
        PerfFromDate.SelectedDate = DateTime.Today;
        PerfToDate.SelectedDate = DateTime.Today;
        ReportFromDate.SelectedDate = DateTime.Today;
        ReportToDate.SelectedDate = DateTime.Today;
        PopulateMachineFilters();
        PopulateShiftFilters();
        LoadReportPreferencesUi();
        InitViewPreferencesUi();
        SyncPerformanceDatePresetUi();
        SyncReportDatePresetUi();
        // Set last, so nothing done above can reach the handlers while the filters are half built.
        _filtersReady = true;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from inner selectors such as combo boxes and date pickers,
        // so only events raised by the Tabs control itself are handled.
        if (!_filtersReady || !ReferenceEquals(e.Source, Tabs)) return;
        switch (Tabs.SelectedIndex)
        {
            // Cases are tab positions. Tab 1 rebuilds its filters before refreshing, so machines
            // or shifts added since the last visit appear. Tab 4 only rebuilds the filters.
            case 1:
                PopulateMachineFilters();
                PopulateShiftFilters();
                RefreshPerformance(force: false);
                break;
            case 2:
                RefreshInsightsPanel(force: false);
                break;
            case 3:
                RefreshOpportunities(force: false);
                break;
            case 4:
                PopulateMachineFilters();
                PopulateShiftFilters();
                break;
            case 7:
                RefreshDetail();
                break;
        }
    }

    private void PopulateMachineFilters()
    {
        // The pareto is not needed here, because only the machine list is read.
        var machines = App.Shop.GetShopSnapshot(includeDowntimePareto: false).Machines.ToList();
        // A synthetic record with Id 0 goes at the head of the list, so the first entry of both
        // combos reads "All machines".
        var all = new OBMETO.MachineMonitor.Core.Domain.MachineRecord { Id = 0, Name = "All machines" };
        var list = new List<OBMETO.MachineMonitor.Core.Domain.MachineRecord> { all };
        list.AddRange(machines);
        RebindMachineCombo(PerfMachineFilter, list);
        RebindMachineCombo(ReportMachineFilter, list);
    }

    private void PopulateShiftFilters()
    {
        // Only enabled shifts are listed. With none, the labels and combos are collapsed, but both
        // combos are still rebound with just "All shifts".
        var shifts = App.Shop.Db.GetShifts().Where(s => s.Enabled).ToList();
        var hasShifts = shifts.Count > 0;
        PerfShiftLabel.Visibility = hasShifts ? Visibility.Visible : Visibility.Collapsed;
        PerfShiftFilter.Visibility = hasShifts ? Visibility.Visible : Visibility.Collapsed;
        ReportShiftLabel.Visibility = hasShifts ? Visibility.Visible : Visibility.Collapsed;
        ReportShiftFilter.Visibility = hasShifts ? Visibility.Visible : Visibility.Collapsed;

        var items = new List<string> { "All shifts" };
        items.AddRange(shifts.Select(s => s.Name));
        RebindTextCombo(PerfShiftFilter, items);
        RebindTextCombo(ReportShiftFilter, items);
    }

    private void PerfDatePreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded also blocks the handler until the window has loaded, on top of the
        // _filtersReady gate.
        if (!_filtersReady || !IsLoaded) return;
        SyncPerformanceDatePresetUi();
    }

    private void ReportDatePreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_filtersReady || !IsLoaded) return;
        SyncReportDatePresetUi();
    }

    private void SyncPerformanceDatePresetUi()
    {
        // The null checks cover SelectionChanged firing during XAML initialization, before every
        // named control exists.
        if (PerfDatePreset == null || PerfFromDate == null || PerfToDate == null) return;
        var preset = (PerfDatePreset.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // If the preset text is not resolved, the pickers keep their current state. Otherwise they
        // are enabled only when the preset is custom.
        if (!DatePresetUi.TryResolveCustomEnabled(preset, true, true, true, true, out var custom)) return;
        PerfFromDate.IsEnabled = custom;
        PerfToDate.IsEnabled = custom;
    }

    private void SyncReportDatePresetUi()
    {
        if (ReportDatePreset == null || ReportFromDate == null || ReportToDate == null) return;
        var preset = (ReportDatePreset.SelectedItem as ComboBoxItem)?.Content?.ToString();
        if (!DatePresetUi.TryResolveCustomEnabled(preset, true, true, true, true, out var custom)) return;
        ReportFromDate.IsEnabled = custom;
        ReportToDate.IsEnabled = custom;
    }

    private void ApplyPerformance_Click(object sender, RoutedEventArgs e) => RefreshPerformance(force: true);
    /// <summary>
    /// Analyze shop: refreshes today's findings, and with the Intelligence feature also runs the full
    /// shop analysis, whose summary and leading insight then stay in InsightSummary.
    /// </summary>
    private async void RefreshInsights_Click(object sender, RoutedEventArgs e)
    {
        RefreshInsightsPanel(force: true);
        // Without the Intelligence feature, the click only refreshes the panel.
        if (!App.Shop.License.HasFeature(LicenseFeatures.Intelligence)) return;
        InsightSummary.Text = "Analyzing shop…";
        try
        {
            // The rule-based part runs synchronously, so it goes to the pool to keep the window live.
            var report = await Task.Run(() => App.Shop.Intelligence.AnalyzeShopAsync());
            // The leading insight carries the AI narrative, or the reason the AI provider failed.
            var lead = report.Insights.FirstOrDefault();
            InsightSummary.Text = lead == null ? report.Summary : $"{report.Summary}\n\n{lead.Title}\n{lead.Message}";
        }
        catch (Exception ex)
        {
            // A failed analysis replaces the "Analyzing shop…" text with the exception message.
            InsightSummary.Text = ex.Message;
        }
    }
    private void RefreshOpportunities_Click(object sender, RoutedEventArgs e) => RefreshOpportunities(force: true);

    private OBMETO.MachineMonitor.Core.Analytics.PeriodAnalyticsSnapshot? _lastPerfSnap;
    private OBMETO.MachineMonitor.Core.Analytics.PeriodAnalyticsSnapshot? _lastOppSnap;
    private ReportDocument? _lastReportDoc;
    /// <summary>The summary RefreshInsightsPanel wrote last, which its next pass may replace.</summary>
    private string _insightSummaryAuto = "";

    internal void RefreshPerformance(bool force)
    {
        // When unlicensed, only the empty-state text changes. Whatever was bound before stays on
        // screen.
        if (!App.Shop.License.IsLicensed)
        {
            PerfEmptyText.Text = "License required.";
            return;
        }
        try
        {
            var snap = BuildSnapFromUi(PerfDatePreset, PerfFromDate, PerfToDate, PerfMachineFilter, PerfShiftFilter, force);
            // The snapshot is stored before binding, so it is kept even if binding or the downtime
            // grid throws.
            _lastPerfSnap = snap;
            BindPerformance(snap);
            RefreshDowntimeGrid(snap);
        }
        catch (Exception ex)
        {
            PerfEmptyText.Text = ex.Message;
        }
    }
}

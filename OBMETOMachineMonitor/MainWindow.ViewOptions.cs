/*
 * Keeps the _viewPrefs field, the View Options form, the quick layout combo and the dashboard
 * panels in step. Every change goes through ApplyViewPreferences, which clamps and stores the
 * preferences, optionally persists them, sets panel visibility and the accent brush. The click and
 * selection handlers then call RefreshAll. LoadViewOptionsIntoForm writes preferences into the
 * controls and raises _suppressQuickView while it selects the quick layout, so the selection
 * handler does not apply them a second time. At startup InitViewPreferencesUi applies the stored
 * preferences without saving them again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBMETO.MachineMonitor.Core.UI;

namespace OBMETO.MachineMonitor;

// View customization, “Customize…”, gauge rings, and live KPI panel visibility.
public partial class MainWindow
{
    /// <summary>
    /// Applies the just-loaded preferences with persist false, so startup does not write back what
    /// it has just read.
    /// </summary>
    private void InitViewPreferencesUi()
    {
        _viewPrefs = App.Shop.ViewPreferences.Load();
        LoadViewOptionsIntoForm(_viewPrefs);
        ApplyViewPreferences(_viewPrefs, persist: false);
    }

    private void OpenViewOptions_Click(object sender, RoutedEventArgs e)
    {
        Tabs.SelectedIndex = 10;  // View Options
        // Refills the form from _viewPrefs, so edits left unsaved on an earlier visit are
        // discarded.
        LoadViewOptionsIntoForm(_viewPrefs);
    }

    private void QuickViewLayout_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made in code while _suppressQuickView is set, and any made before
        // _filtersReady.
        if (_suppressQuickView || !_filtersReady) return;
        // The item's Tag must be a string naming a DashboardLayoutMode member; anything else is
        // ignored.
        if (QuickViewLayout.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        if (!Enum.TryParse<DashboardLayoutMode>(tag, out var layout)) return;

        _viewPrefs.LayoutMode = layout;
        // Each layout also sets related options. CompactTiles sets Compact density and hides
        // lists; GaugeBoard turns on Gauges, lists and the health strip; DenseTable hides lists.
        // All other settings are kept.
        if (layout == DashboardLayoutMode.CompactTiles)
        {
            _viewPrefs.Density = DashboardDensity.Compact;
            _viewPrefs.ShowInsightLists = false;
        }
        else if (layout == DashboardLayoutMode.GaugeBoard)
        {
            _viewPrefs.KpiStyle = KpiDisplayStyle.Gauges;
            _viewPrefs.ShowInsightLists = true;
            _viewPrefs.ShowHealthStrip = true;
        }
        else if (layout == DashboardLayoutMode.DenseTable)
        {
            _viewPrefs.ShowInsightLists = false;
        }

        ApplyViewPreferences(_viewPrefs, persist: true);
        // Reloads the form so the View Options controls show the side changes the layout just
        // made.
        LoadViewOptionsIntoForm(_viewPrefs);
        RefreshAll();
    }

    private void SaveViewOptions_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the whole preferences object with what the form shows, rather than merging it
        // into the current one.
        _viewPrefs = ReadViewOptionsFromForm();
        ApplyViewPreferences(_viewPrefs, persist: true);
        ViewPrefsStatus.Text = "View options saved. SHOP FLOOR updated.";
        RefreshAll();
    }

    private void ResetViewOptions_Click(object sender, RoutedEventArgs e)
    {
        _viewPrefs = ViewPreferences.CreateDefault();
        LoadViewOptionsIntoForm(_viewPrefs);
        ApplyViewPreferences(_viewPrefs, persist: true);
        ViewPrefsStatus.Text = "Reset to Gauge Board defaults.";
        RefreshAll();
    }

    /// <summary>
    /// Each combo falls back to the default given here when its Tag does not parse. Columns come
    /// from the item text, so a non-numeric or empty selection gives 4.
    /// </summary>
    private ViewPreferences ReadViewOptionsFromForm()
    {
        var prefs = new ViewPreferences
        {
            LayoutMode = ParseTaggedEnum(ViewLayoutCombo, DashboardLayoutMode.GaugeBoard),
            KpiStyle = ParseTaggedEnum(ViewKpiStyleCombo, KpiDisplayStyle.Gauges),
            Density = ParseTaggedEnum(ViewDensityCombo, DashboardDensity.Comfortable),
            Accent = ParseTaggedEnum(ViewAccentCombo, AccentTheme.Emerald),
            CardColumns = int.TryParse((ViewColumnsCombo.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var cols) ? cols : 4,
            ShowProgram = ViewShowProgram.IsChecked == true,
            ShowParts = ViewShowParts.IsChecked == true,
            ShowCycle = ViewShowCycle.IsChecked == true,
            ShowUtilization = ViewShowUtil.IsChecked == true,
            ShowOee = ViewShowOee.IsChecked == true,
            ShowAlarm = ViewShowAlarm.IsChecked == true,
            ShowDowntime = ViewShowDowntime.IsChecked == true,
            ShowConnectivity = ViewShowConnectivity.IsChecked == true,
            ShowHealthStrip = ViewShowHealth.IsChecked == true,
            ShowStateCounts = ViewShowStateCounts.IsChecked == true,
            ShowInsightLists = ViewShowInsightLists.IsChecked == true
        };
        prefs.Clamp();
        return prefs;
    }

    private void LoadViewOptionsIntoForm(ViewPreferences prefs)
    {
        SelectTagged(ViewLayoutCombo, prefs.LayoutMode.ToString());
        SelectTagged(ViewKpiStyleCombo, prefs.KpiStyle.ToString());
        SelectTagged(ViewDensityCombo, prefs.Density.ToString());
        SelectTagged(ViewAccentCombo, prefs.Accent.ToString());
        SelectContent(ViewColumnsCombo, prefs.CardColumns.ToString());
        ViewShowProgram.IsChecked = prefs.ShowProgram;
        ViewShowParts.IsChecked = prefs.ShowParts;
        ViewShowCycle.IsChecked = prefs.ShowCycle;
        ViewShowUtil.IsChecked = prefs.ShowUtilization;
        ViewShowOee.IsChecked = prefs.ShowOee;
        ViewShowAlarm.IsChecked = prefs.ShowAlarm;
        ViewShowDowntime.IsChecked = prefs.ShowDowntime;
        ViewShowConnectivity.IsChecked = prefs.ShowConnectivity;
        ViewShowHealth.IsChecked = prefs.ShowHealthStrip;
        ViewShowStateCounts.IsChecked = prefs.ShowStateCounts;
        ViewShowInsightLists.IsChecked = prefs.ShowInsightLists;

        // The flag stops QuickViewLayout_SelectionChanged from re-applying, saving and refreshing
        // while this method sets the selection.
        _suppressQuickView = true;
        SelectTagged(QuickViewLayout, prefs.LayoutMode.ToString());
        _suppressQuickView = false;
    }

    /// <summary>
    /// Each named element is null-checked before use.
    /// </summary>
    private void ApplyViewPreferences(ViewPreferences prefs, bool persist)
    {
        prefs.Clamp();
        _viewPrefs = prefs;
        if (persist) App.Shop.ViewPreferences.Save(prefs);

        // Gauges show only for the Gauges style outside DenseTable. Gauges with DenseTable shows
        // the number panel instead, while PerfGaugeRow follows the style alone.
        var gaugeMode = prefs.KpiStyle == KpiDisplayStyle.Gauges && prefs.LayoutMode != DashboardLayoutMode.DenseTable;
        if (GaugeBoardPanel is not null)
            GaugeBoardPanel.Visibility = gaugeMode ? Visibility.Visible : Visibility.Collapsed;
        if (NumberKpiPanel is not null)
            NumberKpiPanel.Visibility = gaugeMode ? Visibility.Collapsed : Visibility.Visible;
        if (PerfGaugeRow is not null)
            PerfGaugeRow.Visibility = prefs.KpiStyle == KpiDisplayStyle.Gauges
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (StateCountsPanel is not null)
            StateCountsPanel.Visibility = prefs.ShowStateCounts ? Visibility.Visible : Visibility.Collapsed;
        if (HealthStripPanel is not null)
            HealthStripPanel.Visibility = prefs.ShowHealthStrip ? Visibility.Visible : Visibility.Collapsed;

        // DenseTable hides the insight lists even when ShowInsightLists is true.
        var showLists = prefs.ShowInsightLists && prefs.LayoutMode != DashboardLayoutMode.DenseTable;
        if (InsightListsPanel is not null)
            InsightListsPanel.Visibility = showLists ? Visibility.Visible : Visibility.Collapsed;
        if (InsightListsHeader is not null)
            InsightListsHeader.Visibility = showLists ? Visibility.Visible : Visibility.Collapsed;

        // DenseTable swaps the machine cards for the grid.
        var tableMode = prefs.LayoutMode == DashboardLayoutMode.DenseTable;
        if (MachineCards is not null)
            MachineCards.Visibility = tableMode ? Visibility.Collapsed : Visibility.Visible;
        if (ShopMachinesGrid is not null)
            ShopMachinesGrid.Visibility = tableMode ? Visibility.Visible : Visibility.Collapsed;

        // A failure in SetMachineCardColumns is ignored, so the accent and hint below are still
        // applied.
        try { SetMachineCardColumns(prefs.CardColumns); } catch { }

        // Accent palette
        Color primary = prefs.Accent switch
        {
            AccentTheme.Steel => Color.FromRgb(0x64, 0x74, 0x8B),
            AccentTheme.HighContrast => Color.FromRgb(0xF1, 0xF5, 0xF9),
            _ => Color.FromRgb(0x10, 0xB9, 0x81)
        };
        // One brush is shared by every accent target. Any accent other than Steel and
        // HighContrast, Emerald included, uses the default color.
        var brush = new SolidColorBrush(primary);
        if (BrandMark is not null) BrandMark.Background = brush;
        if (ReadOnlyBadge is not null) ReadOnlyBadge.BorderBrush = brush;
        if (GaugeOee is not null) GaugeOee.AccentBrush = brush;
        if (GaugeUtil is not null) GaugeUtil.AccentBrush = brush;
        if (GaugeAvailability is not null) GaugeAvailability.AccentBrush = brush;
        if (PerfGaugeOee is not null) PerfGaugeOee.AccentBrush = brush;
        if (PerfGaugeAvail is not null) PerfGaugeAvail.AccentBrush = brush;
        if (PerfGaugeUtil is not null) PerfGaugeUtil.AccentBrush = brush;
        if (PerfGaugePerf is not null) PerfGaugePerf.AccentBrush = brush;
        // The hint reflects only the layout mode; every layout other than CompactTiles and
        // DenseTable gets the Gauge Board text.
        if (ViewModeHint is not null)
            ViewModeHint.Text = prefs.LayoutMode switch
            {
                DashboardLayoutMode.CompactTiles => "Compact tiles · use View or Customize… in the header anytime",
                DashboardLayoutMode.DenseTable => "Dense table · use View or Customize… in the header anytime",
                _ => "Gauge Board · OEE / utilization rings · use View or Customize… anytime"
            };
    }
}

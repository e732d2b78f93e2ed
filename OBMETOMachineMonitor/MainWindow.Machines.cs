/*
 * Fills the shop overview, machine cards and machine detail panels from snapshots and database
 * records, and handles the buttons for practice mode, OEE recompute, subnet scanning and adding a
 * machine. ApplyHeavyShopAnalytics takes a ShopSnapshot plus optional command-center and period
 * analytics, and falls back to snapshot values or "n/a" / "No data yet." text for each piece that
 * is missing. ToCard and BrushFor turn each machine record into a card view model whose lines
 * follow the ViewPreferences flags. Tabs are switched by fixed indexes, and ApplyDetailEvents
 * records the shown machine so the combo handler can skip needless reloads. Scans share _scanCts,
 * so a new scan or the cancel button stops a running one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBMETO.MachineMonitor.Core.Discovery;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;
using OBMETO.MachineMonitor.Core.Reporting;
using OBMETO.MachineMonitor.Core.UI;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    /// <summary>
    /// intel and period are checked separately for each field, so either may be null and the rest
    /// of the view still fills from the snapshot.
    /// </summary>
    private void ApplyHeavyShopAnalytics(ShopSnapshot snap, CommandCenterSnapshot? intel, PeriodAnalyticsSnapshot? period)
    {
        LossBanner.Text = intel?.LossBanner ?? snap.LossBanner;
        // ShopUtilizationPercent is already a percentage, so a literal % is appended rather than
        // using the scaling percent format.
        StatUtilization.Text = period is null ? "n/a" : $"{period.ShopUtilizationPercent:0.0}%";
        // The "0.0%" format multiplies by 100, so a ShopOee of 0.823 shows as "82.3%".
        StatOee.Text = period?.ShopOee is null ? "n/a" : $"{period.ShopOee.Value:0.0%}";
        // The gauges take a 0–100 scale: OEE and availability are fractions and are multiplied by
        // 100 (0.823 becomes 82.3), while utilization is passed unchanged; a missing value goes
        // through as null.
        UpdateShopGauges(
            period?.ShopOee is null ? null : period.ShopOee * 100,
            period is null ? null : period.ShopUtilizationPercent,
            period?.ShopAvailability is null ? null : period.ShopAvailability * 100);
        if (period?.ShopHealth is { } health)
        {
            ShopHealthText.Text = health.Label;
            ShopHealthDetail.Text = health.Explanation;
        }
        else
        {
            // An empty machine list and machines without a health score get different messages, so
            // a new shop is told to connect a machine.
            ShopHealthText.Text = snap.Machines.Count == 0 ? "No data yet." : "Insufficient data";
            ShopHealthDetail.Text = snap.Machines.Count == 0 ? "Connect a machine to begin collecting production data." : "";
        }

        TopOpportunityText.Text = period?.TopOpportunity is null ? "No data yet."
            : $"{period.TopOpportunity.Title} · {period.TopOpportunity.MachineName} · {period.TopOpportunity.PotentialMinutesPerDay:0.0} min/day";
        // Without a scored machine, this falls back to the first machine, in list order, that is
        // offline or in alarm.
        NeedsAttentionText.Text = period?.NeedsAttentionMachine is { } n
            ? $"{n.MachineName} · score {n.Overall}/100 · {n.BiggestIssue}"
            : snap.Machines.FirstOrDefault(m => m.CurrentState is MachineState.Offline or MachineState.Alarm) is { } w
                ? $"{w.Name} · {w.CurrentState.ToString().ToUpperInvariant()}"
                : "No data yet.";

        // ToDictionary expects each MachineId once in period.Machines, since a repeated key
        // throws; the same dictionary is kept in _cardPerfById.
        var byId = _cardPerfById = period?.Machines.ToDictionary(m => m.MachineId) ?? new Dictionary<long, MachinePerformanceRow>();
        var prefs = _viewPrefs;
        // Machines without a performance row get a null perf from GetValueOrDefault, and ToCard
        // then shows dashes for their metrics.
        MachineCards.ItemsSource = snap.Machines.Select(m =>
            ToCard(m, byId.GetValueOrDefault(m.Id), prefs)).ToList();
        // When intel is null, the opportunity, scorecard and intel lists keep whatever they last
        // showed.
        if (intel != null)
        {
            OppList.ItemsSource = intel.TopOpportunities.Select(o =>
                $"{o.Title}\n  {o.PotentialMinutesPerDay:0.0} min/day · {o.Confidence} · {o.Provenance}\n  {o.Summary}").ToList();
            ScorecardList.ItemsSource = intel.Scorecards.Select(s =>
                $"{s.MachineName}: {s.Overall}/100  A{s.Availability} P{s.Performance} Q{s.Quality}  {s.Trend}\n  Issue: {s.BiggestIssue}\n  Recurring: {s.RecurringIssue}").ToList();
            // The intel list holds at most 11 lines, in a fixed order: three recurring problems,
            // three cycle outliers, three jobs at risk, then two data-quality notes.
            var intelLines = new List<string>();
            intelLines.AddRange(intel.RecurringProblems.Take(3).Select(w => $"RECURRING · {w.MachineName}: {w.Kind} ×{w.Frequency}"));
            intelLines.AddRange(intel.PerformanceOutliers.Take(3).Select(b => $"CYCLE · {b.MachineName} {b.Program}: +{b.GapVsBestPercent:0.0}% vs best (n={b.SampleCount})"));
            intelLines.AddRange(intel.JobsAtRisk.Take(3).Select(j => $"JOB {j.RiskLevel} · {j.JobNumber}: {j.PrimaryDriver}"));
            intelLines.AddRange(intel.DataQuality.Take(2).Select(q => $"DATA · {q.MachineName}: {q.Message}"));
            IntelList.ItemsSource = intelLines;
            RecoverableText.Text = $"Shop OEE={(intel.ShopOee is { } shopOee ? $"{shopOee:0.0%}" : "n/a")} · Today recoverable ≈ {intel.TodayRecoverableMinutes:0.0} min/day (ESTIMATED from ranked opportunities — not verified savings).";
        }

        // The collector badge is read from App.Shop rather than from the snapshot, so it reflects
        // the collector's status at render time.
        CollectorBadge.Text = UxCopy.CollectorFriendly(App.Shop.Collector.Status);
    }

    /// <summary>
    /// Index 6 is the tab that GoToConnect opens.
    /// </summary>
    private void GoToConnect_Click(object sender, RoutedEventArgs e) => Tabs.SelectedIndex = 6;

    /// <summary>
    /// Index 11 is the tab that GoToLicense opens.
    /// </summary>
    private void GoToLicense_Click(object sender, RoutedEventArgs e) => Tabs.SelectedIndex = 11;

    /// <summary>
    /// With no perf row every metric shows "—", and cycles also show "—" when CycleCount is zero or
    /// less; the part count instead defaults to "0". Each line joins only the items its preferences
    /// enable, e.g. parts and cycles on for a demo machine with 12 parts and no cycles gives "Parts
    /// 12  ·  Cycles —  ·  DEMO".
    /// </summary>
    private static MachineCardVm ToCard(MachineRecord m, MachinePerformanceRow? perf, ViewPreferences prefs)
    {
        var program = m.CurrentProgram ?? "—";
        var parts = m.PartCount ?? "0";
        var cycle = perf is null || perf.CycleCount <= 0 ? "—" : perf.CycleCount.ToString();
        var util = perf is null ? "—" : $"{perf.UtilizationPercent:0.0}%";
        var oee = perf?.Oee is null ? "n/a" : $"{perf.Oee:0.0%}";
        var alarm = perf is null ? "—" : $"{perf.AlarmMinutes:0.0}m";
        var downtime = perf is null ? "—" : $"{perf.DownMinutes:0.0}m";
        var updated = m.LastSeenAt?.ToLocalTime().ToString("HH:mm:ss") ?? "—";
        // Offline takes precedence over any LastError; otherwise a non-blank LastError marks the
        // machine "Issue".
        var conn = m.CurrentState == MachineState.Offline ? "Offline" : (string.IsNullOrWhiteSpace(m.LastError) ? "Connected" : "Issue");
        var src = m.IsDemo ? "DEMO" : "";
        var partsCycle = new List<string>();
        if (prefs.ShowParts) partsCycle.Add("Parts " + parts);
        if (prefs.ShowCycle) partsCycle.Add("Cycles " + cycle);
        if (!string.IsNullOrEmpty(src)) partsCycle.Add(src);
        var utilOee = new List<string>();
        if (prefs.ShowUtilization) utilOee.Add("Utilization " + util);
        if (prefs.ShowOee) utilOee.Add("OEE " + oee);
        var alarmDt = new List<string>();
        if (prefs.ShowAlarm) alarmDt.Add("Alarm " + alarm);
        if (prefs.ShowDowntime) alarmDt.Add("Downtime " + downtime);
        // Make defaults to "CNC", and Trim drops the trailing space when Model is empty; a line
        // with no enabled items is empty and its visibility collapsed.
        return new MachineCardVm
        {
            Id = m.Id,
            Name = m.Name,
            StateLabel = m.CurrentState.ToString().ToUpperInvariant(),
            StateBrush = BrushFor(m.CurrentState),
            Subtitle = ((m.Make ?? "CNC") + " " + m.Model).Trim() + (string.IsNullOrEmpty(m.ControlModel) ? "" : " · " + m.ControlModel),
            ProgramLine = prefs.ShowProgram ? "Program " + program : "",
            PartsCycleLine = string.Join("  ·  ", partsCycle),
            UtilOeeLine = string.Join("  ·  ", utilOee),
            AlarmDtLine = string.Join("  ·  ", alarmDt),
            ConnectivityLine = conn + " · Updated " + updated,
            ProgramVisibility = prefs.ShowProgram ? Visibility.Visible : Visibility.Collapsed,
            UtilOeeVisibility = utilOee.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            AlarmDtVisibility = alarmDt.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            ConnectivityVisibility = prefs.ShowConnectivity ? Visibility.Visible : Visibility.Collapsed
        };
    }

    /// <summary>
    /// Running, Alarm and Offline each get their own colour and every other state shares the
    /// default one; a new brush is created on each call.
    /// </summary>
    private static Brush BrushFor(MachineState state) => state switch
    {
        MachineState.Running => new SolidColorBrush(Color.FromRgb(61, 220, 151)),
        MachineState.Alarm => new SolidColorBrush(Color.FromRgb(232, 163, 23)),
        MachineState.Offline => new SolidColorBrush(Color.FromRgb(154, 163, 173)),
        _ => new SolidColorBrush(Color.FromRgb(242, 239, 232))
    };

    private void RefreshDetail()
    {
        // The returned task is discarded, so callers carry on without waiting for the detail
        // panels to load.
        _ = RefreshMachineDetailAnalyticsAsync();
    }

    private void DetailMachineCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every shop refresh rebinds the combo to the same machine; only a pick of another machine
        // on the detail tab reloads the panels.
        if (Tabs.SelectedIndex == 7 && DetailMachineCombo.SelectedItem is MachineRecord m && m.Id != _selectedMachineId)
            RefreshDetail();
    }

    private void ApplyDetailEvents(MachineRecord m, IReadOnlyList<MachineEventRecord> events)
    {
        // This id is what DetailMachineCombo_SelectionChanged compares against to avoid reloading
        // the machine already shown.
        _selectedMachineId = m.Id;
        DetailStateText.Text = m.CurrentState.ToString().ToUpperInvariant();
        DetailStateText.Foreground = BrushFor(m.CurrentState);
        DetailProgram.Text = "Program\n" + (m.CurrentProgram ?? "—");
        DetailParts.Text = "Part count\n" + (m.PartCount ?? "—");
        DetailExec.Text = "Execution\n" + (m.Execution ?? "—");
        DetailMode.Text = "Mode\n" + (m.Mode ?? "—");
        // The state column is ToState, or EventType when that is null, left-aligned in 10
        // characters; Reverse puts the last record of events at the top.
        TimelineList.ItemsSource = events
            .Select(e => $"{e.TsUtc.ToLocalTime():HH:mm}  {e.ToState ?? e.EventType,-10}  {e.Program}  {e.Detail}")
            .Reverse()
            .ToList();
    }

    /// <summary>
    /// The demo start runs on the thread pool, and ConfigureAwait(true) resumes on the UI thread so
    /// the controls below can be updated.
    /// </summary>
    private async void StartDemoShop_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLicense(LicenseFeatures.Collect)) return;
        StatusText.Text = "Starting practice mode…";
        var (ok, message, added) = await Task.Run(() => App.Shop.StartDemoShop()).ConfigureAwait(true);
        StatusText.Text = message;
        RefreshAll();
        // Success with no machines added keeps the core's message; the insights refresh is queued
        // on the dispatcher so it runs after this handler has switched to tab 0.
        if (ok && added > 0)
        {
            Tabs.SelectedIndex = 0;
            Dispatcher.BeginInvoke(() =>
            {
                RefreshInsightsPanel(force: true);
            });
            StatusText.Text = "Practice mode is running with sample machines.";
        }
        else if (!ok)
        {
            MessageBox.Show(message, "Practice mode");
        }
    }

    private void StopDemoShop_Click(object sender, RoutedEventArgs e)
    {
        // Anything but Yes leaves the practice machines in place.
        if (MessageBox.Show("Remove all practice machines and their sample history?\nReal shop machines are not affected.",
                "Stop practice mode", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        StatusText.Text = App.Shop.StopDemoShop().Message;
        RefreshAll();
    }

    private void MachineCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: long id })
        {
            // A machine removed since the card was drawn returns null, and the click does nothing.
            var m = App.Shop.Db.GetMachine(id);
            if (m is null) return;
            // The combo is given its own item for this machine, matched by Id, since it only
            // selects instances it holds.
            DetailMachineCombo.SelectedItem = DetailMachineCombo.Items.OfType<MachineRecord>().FirstOrDefault(x => x.Id == m.Id);
            Tabs.SelectedIndex = 7;
            RefreshDetail();
        }
    }

    private void RefreshShop_Click(object sender, RoutedEventArgs e) => RefreshAll();

    private void RecomputeOee_Click(object sender, RoutedEventArgs e)
    {
        // The period analytics cache is cleared after the recompute, so later reads use the new
        // OEE figures rather than cached ones.
        App.Shop.Oee.RecomputeAllToday();
        App.Shop.PeriodAnalytics.InvalidateCache();
        var rows = App.Shop.Db.GetOee(period: "day");
        // Second totals are shown as minutes with one decimal, e.g. 930 seconds becomes "15.5".
        OeeGrid.ItemsSource = rows.Select(r => new
        {
            r.MachineId,
            Avail = r.Availability?.ToString("0.0%"),
            Perf = r.Performance?.ToString("0.0%") ?? "n/a",
            Qual = r.Quality?.ToString("0.0%") ?? "n/a",
            Oee = r.Oee?.ToString("0.0%") ?? "n/a",
            Run = (r.RunSeconds / 60.0).ToString("0.0"),
            Idle = (r.IdleSeconds / 60.0).ToString("0.0"),
            Down = (r.DownSeconds / 60.0).ToString("0.0"),
            r.Notes
        }).ToList();
        StatusText.Text = $"OEE recomputed for {rows.Count} period row(s).";
        // Tab 1 is then opened and its performance view refreshed with force so it picks up the
        // recomputed rows.
        Tabs.SelectedIndex = 1;
        RefreshPerformance(force: true);
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLicense(LicenseFeatures.Discovery)) return;
        if (NicCombo.SelectedItem is not LocalNetworkInterface nic)
        {
            MessageBox.Show("Select a network interface.");
            return;
        }
        // Any running scan is cancelled before the new source replaces it; scanCts keeps this
        // scan's own source for the check in the cancel handler.
        _scanCts?.Cancel();
        var scanCts = _scanCts = new CancellationTokenSource();
        StatusText.Text = "Scanning…";
        var progress = new Progress<string>(s => StatusText.Text = s);
        try
        {
            var found = await App.Shop.Discovery.ScanSubnetAsync(nic, progress: progress, ct: _scanCts.Token);
            DiscoveryGrid.ItemsSource = found;
            StatusText.Text = $"Found {found.Count} MTConnect endpoint(s).";
        }
        catch (OperationCanceledException)
        {
            // A scan cancelled by a newer one leaves the status to that scan.
            if (scanCts == _scanCts) StatusText.Text = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure ends the scan with its message in the status bar, leaving the grid
            // as it was.
            StatusText.Text = ex.Message;
        }
    }

    private void Diagnose_Click(object sender, RoutedEventArgs e) => DiagnoseConnectionAsync();

    /// <summary>
    /// Probes the endpoint in the boxes and adds it as a live machine when it answers; the licence
    /// and machine-limit checks are the core's.
    /// </summary>
    private async void AddMachine_Click(object sender, RoutedEventArgs e)
    {
        // Text that does not parse as an integer, such as "abc", falls back to port 5000.
        if (!int.TryParse(PortBox.Text, out var port)) port = 5000;
        StatusText.Text = "Testing the endpoint (read-only)…";
        try
        {
            // Name, IP and path are trimmed before the test; the third returned value is not used
            // here.
            var (ok, message, _) = await App.Shop.TestAndAddAsync(NameBox.Text.Trim(), IpBox.Text.Trim(), port, PathBox.Text.Trim());
            ConnectDiagText.Text = message;
            StatusText.Text = message;
            // The whole window is refreshed only when the machine was added, while the message is
            // shown either way.
            if (ok) RefreshAll();
        }
        catch (Exception ex)
        {
            ConnectDiagText.Text = ex.Message;
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The running scan's catch then sets "Scan cancelled.", since its source is still the current
    /// one.
    /// </summary>
    private void CancelScan_Click(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    private void DiscoveryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DiscoveryGrid.SelectedItem is DiscoveredEndpoint ep)
        {
            IpBox.Text = ep.IpAddress;
            PortBox.Text = ep.Port.ToString();
            // The name box is overwritten only when the endpoint reports a device name, so a typed
            // name otherwise stays; the path box is left unchanged.
            if (!string.IsNullOrWhiteSpace(ep.DeviceName)) NameBox.Text = ep.DeviceName;
        }
    }
}

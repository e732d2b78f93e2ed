/*
 * Refreshes the main window's shop board and machine detail panels, and runs a read-only MTConnect
 * connection diagnosis. Board and analytics data are built in a thread-pool task. The results are
 * then applied to controls back on the UI context. A full refresh also loads heavy analytics and
 * the recent list, and stamps _lastHeavyUtc. The detail refresh shows placeholders first and
 * discards its results if the combo selection changed meanwhile. The diagnosis fills the discovery
 * grid with one row and builds the Connect text through FormatDiagnosticReport.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Discovery;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;
using OBMETO.MachineMonitor.Core.Reporting;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    #region Shop refresh

    /// <summary>
    /// With includeHeavy false, only the machines and the light snapshot are loaded, plus today's
    /// events for one machine when the tab at index 7 is selected; true builds everything through
    /// ShopBoardData.Build and also applies heavy analytics.
    /// </summary>
    private async Task RefreshShopAsync(bool includeHeavy = true)
    {
        // Without a license nothing is built or logged: the empty panel shows activation text and
        // the method returns at once.
        if (!App.Shop.License.IsLicensed)
        {
            if (LossBanner != null)
                LossBanner.Text = "Activate a license to begin — open the License tab after free signup or checkout at the store. If payment isn’t finished yet, complete it and try Activate again.";
            if (DemoModeBadge != null)
                DemoModeBadge.Visibility = Visibility.Collapsed;
            if (EmptyShopPanel != null)
                EmptyShopPanel.Visibility = Visibility.Visible;
            if (EmptyShopTitle != null)
                EmptyShopTitle.Text = "License needed";
            if (EmptyShopBody != null)
                EmptyShopBody.Text = "Open License to activate, then Start Demo Shop or Connect a machine.";
            return;
        }

        StartupCrashLog.Info(includeHeavy ? "RefreshShop.full.begin" : "RefreshShop.light.begin");

        ShopBoardData data;
        try
        {
            var shop = App.Shop;
            var prefs = _viewPrefs;
            // Control state is read here on the UI thread because the Task.Run body must not touch
            // controls. The combo's selection wins; the stored _selectedMachineId is used only
            // when the tab at index 7 is selected, otherwise the id is null.
            var detailId = DetailMachineCombo.SelectedItem is MachineRecord sel
                ? sel.Id
                : (Tabs.SelectedIndex == 7 ? _selectedMachineId : null);
            var wantDetail = Tabs.SelectedIndex == 7;

            // The await has no ConfigureAwait(false), so the code after it resumes on the UI
            // context and may update controls.
            data = await Task.Run(() =>
            {
                if (includeHeavy)
                    return ShopBoardData.Build(shop, prefs);

                var machines = ShopBoardData.LoadMachines(shop);
                long? id = detailId;
                // With no chosen machine, the first machine is used; with no machines at all the id
                // stays null and no events are loaded.
                if (id == null)
                    id = machines.FirstOrDefault()?.Id;

                // Events are fetched only when the tab at index 7 is selected and an id exists;
                // otherwise BuildLight receives null.
                var ev = wantDetail && id != null ? shop.GetMachineEvents(id.Value, DateRangePreset.Today) : null;
                return ShopBoardData.BuildLight(shop, prefs, machines, id, ev);
            });
        }
        catch (Exception ex)
        {
            // A build failure is logged and the board keeps its previous contents; the end marker
            // is not written.
            StartupCrashLog.Error("RefreshShop.board", ex);
            return;
        }
        if (data == null)
            return;

        // Light parts are applied on every refresh; heavy analytics, the recent list and the
        // timestamp only on full ones, so _lastHeavyUtc marks the last full refresh.
        RefreshLicenseUi();
        ApplyDemoChrome(data.Mode, data.DemoCount, data.MachineCount, data.CollectorStatus);
        ApplyLightShopSnapshot(data);
        if (includeHeavy)
        {
            ApplyHeavyShopAnalytics(data.Snap, data.Intel, data.Period);
            RecentList.ItemsSource = data.Recent;
            _lastHeavyUtc = DateTimeOffset.UtcNow;
        }

        StartupCrashLog.Info(includeHeavy ? "RefreshShop.full.end" : "RefreshShop.light.end");
    }

    #endregion

    /// <summary>
    /// Events are cleared and every panel is set to Loading first, so figures from a previously
    /// selected machine are not left showing during the await. Today's events and today's shop-wide
    /// period analytics are fetched together off the UI thread. The row, insight and opportunity
    /// for this machine are then picked by MachineId, first match only.
    /// </summary>
    private async Task RefreshMachineDetailAnalyticsAsync()
    {
        if (DetailMachineCombo.SelectedItem is not MachineRecord machine)
            return;

        ApplyDetailEvents(machine, Array.Empty<MachineEventRecord>());
        DetailPerfText.Text = "Performance\nLoading…";
        DetailOeeText.Text = "OEE\nLoading…";
        DetailDtText.Text = "Downtime\nLoading…";
        DetailInsightText.Text = "Insights\nLoading…";
        DetailOppText.Text = "Opportunities\nLoading…";

        var shop = App.Shop;
        // The id is captured so the background lambda and the later selection check both refer to
        // the machine that started this load.
        var machineId = machine.Id;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, which the control
            // updates below require.
            var (events, snap) = await Task.Run(() =>
                (shop.GetMachineEvents(machineId, DateRangePreset.Today), shop.GetPeriodAnalytics(DateRangePreset.Today))).ConfigureAwait(true);

            // The selection may change during the await; events and panels are applied only if
            // the same machine is still selected.
            if (DetailMachineCombo.SelectedItem is not MachineRecord current || current.Id != machineId)
                return;
            ApplyDetailEvents(current, events);

            // A null snapshot, or one without this machine, gives null here, and the three panels
            // show "No data yet." instead of figures.
            var row = snap?.Machines.FirstOrDefault(r => r.MachineId == machineId);
            DetailPerfText.Text = row != null
                ? $"Performance\nUtil {row.UtilizationPercent:0.0}%\nRun {row.RunMinutes:0.0} · Idle {row.IdleMinutes:0.0} min\nCycles {row.CycleCount} · Micro {row.MicroStopEvents}"
                : "Performance\nNo data yet.";
            // Quality prints n/a whenever QualityAvailable is false, whatever row.Quality holds.
            DetailOeeText.Text = row != null
                ? $"OEE\n{PctOrNa(row.Oee)}\nA {PctOrNa(row.Availability)} · P {PctOrNa(row.Performance)}\nQ {(row.QualityAvailable ? PctOrNa(row.Quality) : "n/a")}"
                : "OEE\nNo data yet.";
            DetailDtText.Text = row != null
                ? $"Downtime\n{row.DownMinutes:0.0} min down\n{row.AlarmMinutes:0.0} min alarm\nTier: {row.BenchmarkTier}"
                : "Downtime\nNo data yet.";

            var insight = snap?.Insights.FirstOrDefault(i => i.MachineId == machineId);
            DetailInsightText.Text = insight == null ? "Insights\nNo data yet." : $"Insights\n{insight.Title}\n{insight.Severity}";

            var opportunity = snap?.Opportunities.FirstOrDefault(o => o.MachineId == machineId);
            DetailOppText.Text = opportunity != null
                ? $"Opportunities\n{opportunity.Title}\nScore {opportunity.RankScore:0.0} · {opportunity.PotentialMinutesPerDay:0.0} min/day"
                : "Opportunities\nNo data yet.";
        }
        catch (Exception ex)
        {
            // Only the performance panel carries the exception message; the other panels show a
            // short notice.
            StartupCrashLog.Error(nameof(RefreshMachineDetailAnalyticsAsync), ex);
            DetailPerfText.Text = "Performance\nCould not load: " + ex.Message;
            DetailOeeText.Text = "OEE\nCould not load.";
            DetailDtText.Text = "Downtime\nCould not load.";
            DetailInsightText.Text = "Insights\nCould not load.";
            DetailOppText.Text = "Opportunities\nCould not load.";
        }
    }

    /// <summary>
    /// The Discovery license and a non-blank IP are checked first. A port that doesn't parse as an
    /// integer falls back to 5000; for example, an empty box or "50a0" gives 5000. The address of
    /// the selected local interface, if any, is passed as localIp.
    /// </summary>
    private async void DiagnoseConnectionAsync()
    {
        if (!RequireLicense(LicenseFeatures.Discovery)) return;
        if (string.IsNullOrWhiteSpace(IpBox.Text))
        {
            MessageBox.Show("Enter the MTConnect endpoint IP address (or full http:// URL).\n\nMany MTConnect installations use port 5000, but the correct port depends on the shop's configuration.",
                "Diagnose Connection");
            return;
        }
        if (!int.TryParse(PortBox.Text, out var port)) port = 5000;
        var localIp = (NicCombo.SelectedItem as LocalNetworkInterface)?.Address.ToString();
        // Both texts are set before the await so progress is visible while the probe runs.
        StatusText.Text = "Diagnosing MTConnect (read-only)…";
        ConnectDiagText.Text = "Running read-only probe + current…";
        try
        {
            var report = await MtConnectDiagnostics.DiagnoseAsync(IpBox.Text.Trim(), port, PathBox.Text.Trim(), localIp);
            // The grid is replaced by a single row built from the report. The row counts as
            // MTConnect only if the probe succeeded and found at least one data item. Its status
            // uses Headline, or Summary when Headline is blank, the same rule as StatusText below.
            DiscoveryGrid.ItemsSource = new[]
            {
                new DiscoveredEndpoint
                {
                    // Falls back to the typed text when the report has no host.
                    IpAddress = report.Host ?? IpBox.Text.Trim(),
                    Port = report.Port,
                    EndpointUrl = report.EndpointUrl,
                    IsMtConnect = report.ProbeOk && report.DataItemCount > 0,
                    Status = string.IsNullOrWhiteSpace(report.Headline) ? report.Summary : report.Headline,
                    DeviceName = report.DeviceName,
                    Manufacturer = report.Manufacturer,
                    Uuid = report.Uuid,
                    DataItemCount = report.DataItemCount,
                    Error = report.Error
                }
            };
            ConnectDiagText.Text = FormatDiagnosticReport(report, localIp);
            StatusText.Text = string.IsNullOrWhiteSpace(report.Headline) ? report.Summary : report.Headline;
        }
        catch (Exception ex)
        {
            // Any exception from the diagnosis leaves the grid unchanged and shows the exception
            // message with a generic checklist.
            ConnectDiagText.Text =
                $"No MTConnect Endpoint Found\n\n{ex.Message}\n\nOBMETO could not connect to an MTConnect endpoint at the address provided.\nCheck:\n- IP address\n- Port\n- Path\n- Network connectivity\n- Firewall rules\n- MTConnect Agent availability\n- Machine-side configuration\nOBMETO does not modify CNC controller settings.";
            StatusText.Text = "No MTConnect Endpoint Found";
        }
    }

    /// <summary>
    /// The Connect tab's text for one diagnosis: headline and summary, what answered, the device,
    /// its data, then the guidance and any error. Parts the report left empty are skipped.
    /// </summary>
    private static string FormatDiagnosticReport(MtConnectDiagnosticReport report, string? localIp)
    {
        var sb = new StringBuilder();
        sb.AppendLine(report.Headline);
        sb.AppendLine(report.Summary);
        sb.AppendLine();
        sb.AppendLine($"Endpoint: {report.EndpointUrl}");
        // Omitted when no local interface was selected.
        if (!string.IsNullOrWhiteSpace(localIp)) sb.AppendLine($"This PC: {localIp}");
        sb.AppendLine($"Host reachable: {(report.HostReachable ? "yes" : "no")} · /probe: {(report.ProbeOk ? "OK" : "failed")} · /current: {(report.CurrentOk ? "OK" : "failed")}");
        // Device details appear only when /probe succeeded; missing names print as a dash.
        if (report.ProbeOk)
        {
            // TrimEnd removes the trailing space left when Model is null or empty.
            sb.AppendLine($"Device: {report.DeviceName ?? "—"} · {report.Manufacturer ?? "—"} {report.Model}".TrimEnd());
            sb.AppendLine($"UUID: {report.Uuid ?? "—"} · Agent: {report.AgentName ?? "—"} · MTConnect {report.MtConnectVersion ?? "—"}");
            sb.AppendLine($"DataItems: {report.DataItemCount} · Observations: {report.ObservationCount}");
            // The format "0" rounds to whole seconds, so 12.6 prints as "13 s"; null prints
            // "unknown".
            sb.AppendLine($"Data age: {(report.DataAgeSeconds is { } age ? $"{age:0} s" : "unknown")}");
        }
        // Null or empty lists are skipped; each entry is indented by two spaces.
        if (report.SampleValues is { Count: > 0 } samples)
        {
            sb.AppendLine().AppendLine("Sample values:");
            foreach (var v in samples) sb.AppendLine("  " + v);
        }
        if (report.CapabilityNotes is { Count: > 0 } notes)
        {
            sb.AppendLine().AppendLine("Capabilities:");
            foreach (var n in notes) sb.AppendLine("  " + n);
        }
        if (!string.IsNullOrWhiteSpace(report.Guidance)) sb.AppendLine().AppendLine(report.Guidance);
        if (!string.IsNullOrWhiteSpace(report.Error)) sb.AppendLine().AppendLine("Error: " + report.Error);
        return sb.ToString();
    }
}

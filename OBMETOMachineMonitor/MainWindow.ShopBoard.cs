/*
 * Builds the main shop window, loads its license, network, settings and demo panels, and keeps the
 * shop board up to date. Updates come from App.Shop.Changed, a 5-second timer and the Loaded
 * event, and all of them go through RequestShopRefresh. That method lets only one
 * RunShopRefreshLoopAsync run at a time. Requests that arrive while it runs set _refreshPending or
 * _pendingHeavy, and the loop checks these flags to decide whether to run another pass.
 * ApplyLightShopSnapshot puts a finished board into the counters, grids, cards, lists and detail
 * picker. RefreshLicenseUi and ApplyDemoChrome set the header and practice-mode panels from the
 * App.Shop state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Intelligence;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;
using OBMETO.MachineMonitor.Core.UI;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    private ViewPreferences _viewPrefs = ViewPreferences.CreateDefault();
    /// <summary>
    /// Starts true so the first pass of the refresh loop is a heavy one.
    /// </summary>
    private bool _pendingHeavy = true;
    /// <summary>
    /// Starting at MinValue makes the 60-second age check in RunShopRefreshLoopAsync true, so
    /// passes stay heavy until this field is moved forward.
    /// </summary>
    private DateTimeOffset _lastHeavyUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Each setup step writes a StartupCrashLog entry, so the last entry shows which step failed.
    /// Any exception is logged and then rethrown, wrapped, so the window is never left half set up
    /// without a record.
    /// </summary>
    public MainWindow()
    {
        StartupCrashLog.Info("MainWindow.InitializeComponent");
        InitializeComponent();
        try
        {
            StartupCrashLog.Info("MainWindow.setup.begin");
            HwidBox.Text = App.Shop.License.HardwareId ?? "";
            StartupCrashLog.Info("MainWindow.setup.hwid");
            RefreshLicenseUi();
            StartupCrashLog.Info("MainWindow.setup.licenseUi");
            RefreshNics();
            StartupCrashLog.Info("MainWindow.setup.nics");
            LoadSmtpUi();
            StartupCrashLog.Info("MainWindow.setup.smtp");
            LoadAiUi();
            StartupCrashLog.Info("MainWindow.setup.ai");
            InitIntelligenceUi();
            StartupCrashLog.Info("MainWindow.setup.intelligence");
            RefreshOperator();
            StartupCrashLog.Info("MainWindow.setup.operator");
            RefreshDemoChrome();
            StartupCrashLog.Info("MainWindow.setup.chrome");
            // The handler is marshalled through the Dispatcher at Background priority, so the
            // refresh runs on the window's thread behind input and rendering. Its exceptions are
            // swallowed so a failed refresh does not break the event source.
            App.Shop.Changed += () =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try { RequestShopRefresh(includeHeavy: false); }
                    catch { /* ignore */ }
                }, DispatcherPriority.Background);
            };
            // Every tick asks for a light pass, and every 12th tick (ticks 12, 24, … which is once
            // a minute) asks for a heavy one.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _uiTimer.Tick += (_, _) =>
            {
                try
                {
                    // A tick that finds the loop busy does nothing. It does not queue a pending
                    // pass, so slow refreshes skip ticks instead of stacking them.
                    if (_refreshRunning) return;
                    _lightTick++;
                    var heavy = (_lightTick % 12) == 0;
                    RequestShopRefresh(includeHeavy: heavy);
                    // The operator refresh runs as fire-and-forget, and only while tab index 8 is
                    // selected.
                    if (Tabs.SelectedIndex == 8)
                        _ = RefreshOperatorAsync();
                }
                catch { /* ignore */ }
            };
            _uiTimer.Start();
            StatusText.Text = "Loading shop board…";
            // The first heavy refresh waits until Loaded so the visual tree exists when the board
            // is filled.
            Loaded += (_, _) =>
            {
                StartupCrashLog.Info("MainWindow.Loaded.RequestShopRefresh");
                RequestShopRefresh(includeHeavy: true);
            };
            StartupCrashLog.Info("MainWindow.setup.end");
        }
        catch (Exception ex)
        {
            StartupCrashLog.Error("MainWindow.setup", ex);
            // The original exception is kept as InnerException for the caller.
            throw new InvalidOperationException("Main window setup failed: " + ex.Message, ex);
        }
    }

    public void ShowStartupMessage(string message) => StatusText.Text = message;

    /// <summary>
    /// Swaps the cards' ItemsPanel for a UniformGrid with the given column count. The method
    /// returns early if MachineCards has not been created yet.
    /// </summary>
    private void SetMachineCardColumns(int columns)
    {
        if (MachineCards == null) return;
        var factory = new FrameworkElementFactory(typeof(UniformGrid));
        factory.SetValue(UniformGrid.ColumnsProperty, columns);
        MachineCards.ItemsPanel = new ItemsPanelTemplate { VisualTree = factory };
    }

    /// <summary>
    /// A null value means there is no figure. Its gauge then shows a hint, and the hint is cleared
    /// once a value arrives.
    /// </summary>
    private void UpdateShopGauges(double? oeePct, double? utilPct, double? availPct)
    {
        if (GaugeOee == null || GaugeUtil == null || GaugeAvailability == null) return;
        GaugeOee.Value = oeePct;
        GaugeUtil.Value = utilPct;
        GaugeAvailability.Value = availPct;
        GaugeOee.Hint = oeePct is null ? "Not enough data" : "";
        GaugeUtil.Hint = utilPct is null ? "No data yet." : "";
        GaugeAvailability.Hint = availPct is null ? "No data yet." : "";
    }

    /// <summary>
    /// The first item wins if its Tag equals the text, ignoring case, or if its Content contains
    /// the text. If nothing matches, the current selection is left unchanged.
    /// </summary>
    private static void SelectTagged(ComboBox box, string tag)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase) ||
                item.Content?.ToString()?.Contains(tag, StringComparison.OrdinalIgnoreCase) == true)
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Only an exact Content match counts, ignoring case. If nothing matches, the selection is left
    /// as it is.
    /// </summary>
    private static void SelectContent(ComboBox box, string content)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// The fallback is returned when nothing is selected, when the Tag is not a string, or when the
    /// Tag does not parse. Enum.TryParse also accepts numeric text, ignoring case.
    /// </summary>
    private static TEnum ParseTaggedEnum<TEnum>(ComboBox box, TEnum fallback) where TEnum : struct
    {
        if (box.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag &&
            Enum.TryParse<TEnum>(tag, true, out var value))
            return value;
        return fallback;
    }

    /// <summary>
    /// A blank edition or customer gets a placeholder. The badge is green when licensed and amber
    /// otherwise, and a null ExpiresAt is shown as "no expiry".
    /// </summary>
    private void RefreshLicenseUi()
    {
        var info = App.Shop.License.Current;
        var edition = string.IsNullOrWhiteSpace(info.Edition) ? "Unlicensed" : info.Edition;
        var customer = string.IsNullOrWhiteSpace(info.Customer) ? "Customer" : info.Customer;
        LicenseBadge.Text = App.Shop.License.IsLicensed ? edition.ToUpperInvariant() : "UNLICENSED";
        LicenseBadge.Foreground = new SolidColorBrush(App.Shop.License.IsLicensed
            ? Color.FromRgb(61, 220, 151)
            : Color.FromRgb(232, 163, 23));
        HeaderSub.Text = App.Shop.License.IsLicensed
            ? $"{customer} · up to {info.MaxMachines} machines · {edition}"
            : "Activate a free or paid plan to get started.";
        var exp = info.ExpiresAt?.ToLocalTime().ToString("MMM d, yyyy") ?? "no expiry";
        var feat = App.Shop.License.HasFeature(LicenseFeatures.Intelligence)
            ? "Insights & Opportunities included"
            : "Basic monitoring plan";
        LicenseDetail.Text = $"{info.StatusMessage ?? ""}\n\n" +
                             $"Plan: {edition}\n" +
                             $"Machines allowed: {info.MaxMachines}\n" +
                             $"Expires: {exp}\n{feat}\n\n" +
                             $"Tip: After signup or checkout at the store, paste your claim token above and click Activate online.";
        if (IntelStatus != null)
        {
            IntelStatus.Text = App.Shop.License.HasFeature(LicenseFeatures.Intelligence)
                ? "Ready to analyze your shop"
                : "Full analysis available on Growth and higher";
        }
        CollectorBadge.Text = UxCopy.CollectorFriendly(App.Shop.Collector.Status);
        UserBadge.Text = App.Shop.Auth.IsAuthenticated
            ? (App.Shop.Auth.DisplayName ?? "User") + " (" + (App.Shop.Auth.Role ?? "Operator") + ")"
            : "Not signed in";
    }

    /// <summary>
    /// Returns at once when no claim token is stored. Otherwise it shows the token, switches to tab
    /// index 11 and runs online activation with it.
    /// </summary>
    public async Task TryProcessPendingClaimAsync()
    {
        var token = PendingClaimStore.Peek();
        if (string.IsNullOrWhiteSpace(token)) return;
        ClaimTokenBox.Text = token;
        Tabs.SelectedIndex = 11;
        await ActivateOnlineCoreAsync(token, false);
    }

    /// <summary>
    /// All App.Shop values are read first, inside the try block. If any read throws, the method
    /// returns and the chrome keeps its previous state. The demo count comes from filtering
    /// GetMachines, and the total comes from CountMachines.
    /// </summary>
    private void RefreshDemoChrome()
    {
        string mode;
        int demoCount;
        int machineCount;
        string collectorStatus;
        try
        {
            mode = App.Shop.ShopModeLabel;
            collectorStatus = App.Shop.Collector.Status;
            demoCount = App.Shop.Db.GetMachines().Count(m => m.IsDemo);
            machineCount = App.Shop.Db.CountMachines();
        }
        catch
        {
            return;
        }
        ApplyDemoChrome(mode, demoCount, machineCount, collectorStatus);
    }

    private void ApplyDemoChrome(string mode, int demoCount, int machineCount, string collectorStatus)
    {
        if (DemoModeBadge != null)
        {
            // The badge appears only for the modes "DEMO" and "LIVE SHOP". It is green for live
            // and amber for demo.
            DemoModeBadge.Visibility = (mode == "DEMO" || mode == "LIVE SHOP")
                ? Visibility.Visible
                : Visibility.Collapsed;
            DemoModeBadge.Background = new SolidColorBrush(mode == "LIVE SHOP"
                ? Color.FromRgb(16, 185, 129)
                : Color.FromRgb(245, 158, 11));
        }

        if (ShopModeBadgeText != null)
            ShopModeBadgeText.Text = mode == "DEMO" ? "PRACTICE" : mode;

        if (StatusText != null)
            StatusText.Text = UxCopy.StatusForMode(mode, demoCount, UxCopy.CollectorFriendly(collectorStatus));

        var hasMachines = machineCount > 0;
        var isDemo = mode == "DEMO";
        var isLive = mode == "LIVE SHOP";

        if (EmptyShopPanel != null)
            EmptyShopPanel.Visibility = hasMachines ? Visibility.Collapsed : Visibility.Visible;

        if (!hasMachines)
        {
            if (EmptyShopTitle != null)
                EmptyShopTitle.Text = "No machines yet";
            if (EmptyShopBody != null)
                EmptyShopBody.Text = "Start Demo Shop to practice with sample machines, or open Connect when you have an accessible MTConnect endpoint on the shop network.";
        }

        if (DemoStartPanel == null) return;

        // In live mode the practice panel is hidden whatever the machine count.
        if (isLive)
        {
            DemoStartPanel.Visibility = Visibility.Collapsed;
            return;
        }

        if (isDemo)
        {
            DemoStartPanel.Visibility = Visibility.Visible;
            if (DemoPanelEyebrow != null) DemoPanelEyebrow.Text = "PRACTICE MODE RUNNING";
            if (DemoPanelTitle != null) DemoPanelTitle.Text = "Sample machines are live";
            if (DemoPanelBody != null)
                DemoPanelBody.Text = "You’re viewing practice data. Stop Demo Shop before adding real machines so histories stay separate.";
            if (StartDemoButton != null) StartDemoButton.Visibility = Visibility.Collapsed;
            if (StopDemoButton != null) StopDemoButton.Visibility = Visibility.Visible;
        }
        else
        {
            // Outside demo and live modes the practice offer shows only while the shop has no
            // machines.
            DemoStartPanel.Visibility = hasMachines ? Visibility.Collapsed : Visibility.Visible;
            if (DemoPanelEyebrow != null) DemoPanelEyebrow.Text = "PRACTICE MODE";
            if (DemoPanelTitle != null) DemoPanelTitle.Text = "Try the product offline";
            if (DemoPanelBody != null)
                DemoPanelBody.Text = "Starts four sample machines with live state changes — no shop network required. Practice data never mixes with live shop data.";
            if (StartDemoButton != null) StartDemoButton.Visibility = Visibility.Visible;
            if (StopDemoButton != null) StopDemoButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Selects the first interface when there is one. An empty list leaves nothing selected.
    /// </summary>
    private void RefreshNics()
    {
        var nics = App.Shop.Discovery.ListLocalInterfaces();
        NicCombo.ItemsSource = nics;
        if (nics.Count > 0) NicCombo.SelectedIndex = 0;
    }

    private void RefreshAll() => RequestShopRefresh(includeHeavy: true);

    internal void RequestShopRefreshFromApp(bool includeHeavy) => RequestShopRefresh(includeHeavy);

    /// <summary>
    /// A heavy request stays recorded in _pendingHeavy even when it is absorbed by a running loop.
    /// Callers shown here run on the dispatcher thread, and the loop resumes there because of
    /// ConfigureAwait(true), so the flags are read and written from a single thread.
    /// </summary>
    private void RequestShopRefresh(bool includeHeavy)
    {
        if (includeHeavy) _pendingHeavy = true;
        if (_refreshRunning)
        {
            _refreshPending = true;
            return;
        }

        _refreshRunning = true;
        _ = RunShopRefreshLoopAsync();
    }

    /// <summary>
    /// _refreshPending is cleared before each pass, so a request that arrives during
    /// RefreshShopAsync causes one more pass. Several requests during one pass still add only one
    /// pass.
    /// </summary>
    private async Task RunShopRefreshLoopAsync()
    {
        try
        {
            do
            {
                _refreshPending = false;
                // For example, with _pendingHeavy false and the last heavy pass 75 seconds ago,
                // this pass runs heavy anyway. At 30 seconds it runs light.
                var includeHeavy = _pendingHeavy || (DateTimeOffset.UtcNow - _lastHeavyUtc) > TimeSpan.FromSeconds(60);
                _pendingHeavy = false;
                await RefreshShopAsync(includeHeavy).ConfigureAwait(true);
            } while (_refreshPending || _pendingHeavy);
        }
        catch (Exception ex)
        {
            StartupCrashLog.Error(nameof(RunShopRefreshLoopAsync), ex);
        }
        finally
        {
            // After an exception the loop exits with flags that may still be set. In that case the
            // check below starts a new loop, carrying the heavy request forward.
            _refreshRunning = false;
            if (_refreshPending || _pendingHeavy)
                RequestShopRefresh(includeHeavy: _pendingHeavy);
        }
    }

    /// <summary>
    /// Machine cards look up their performance figures here by machine id. An id that is not in the
    /// map gives the type's default value.
    /// </summary>
    private Dictionary<long, Core.Analytics.MachinePerformanceRow> _cardPerfById = new();

    /// <summary>
    /// Fills the board controls from a snapshot. The detail picker's selection survives the swap,
    /// and detail events are applied only when they belong to the machine that is still selected.
    /// </summary>
    private void ApplyLightShopSnapshot(ShopBoardData board)
    {
        var snap = board.Snap;

        LossBanner.Text = snap.LossBanner;
        StatRunning.Text = snap.Running.ToString();
        StatIdle.Text = snap.Idle.ToString();
        StatDown.Text = snap.Down.ToString();
        StatAlarm.Text = snap.Alarm.ToString();
        StatOffline.Text = snap.Offline.ToString();
        StatTotalMachines.Text = snap.Machines.Count.ToString();

        ShopMachinesGrid.ItemsSource = snap.Machines;
        MachinesGrid.ItemsSource = board.AllMachines;

        // Light passes keep the figures of the last heavy pass on the cards.
        var cards = snap.Machines.Select(m => ToCard(m, _cardPerfById.GetValueOrDefault(m.Id), board.Prefs)).ToList();
        MachineCards.ItemsSource = cards;

        // Converts seconds to minutes with one decimal; for example, 150 seconds shows as "2.5
        // min".
        TopDowntimeList.ItemsSource = snap.TopDowntime
            .Select(d => $"{d.Category}: {d.Seconds / 60.0:0.0} min");

        ShopAlertsList.ItemsSource = snap.ActiveAlerts
            .Select(a => FriendlyAlertCategory(a.AlertType) + ": " + a.Message);

        // With no machines, the summary texts go back to their placeholders.
        if (snap.Machines.Count == 0)
        {
            ShopHealthText.Text = "No data yet.";
            ShopHealthDetail.Text = "Connect a machine to begin collecting production data.";
            TopOpportunityText.Text = "No data yet.";
            NeedsAttentionText.Text = "No data yet.";
        }
        else
        {
            // The text is replaced only when it is empty or still the placeholder, so text already
            // set is not overwritten here. Otherwise it names the first stopped, alarm or offline
            // machine, for example "Press 3 · ALARM", or reports that all machines are nominal.
            if (NeedsAttentionText.Text is "" or "No data yet.")
            {
                NeedsAttentionText.Text = snap.Machines
                    .FirstOrDefault(m => m.CurrentState is MachineState.Stopped or MachineState.Alarm or MachineState.Offline)
                    is { } needs
                    ? $"{needs.Name} · {needs.CurrentState.ToString().ToUpperInvariant()}"
                    : "All machines nominal";
            }
        }

        // The previous selection is found again by Id because the new list may hold different
        // objects. If that Id is gone, the combo keeps whatever item it holds after the swap. When
        // nothing was selected before, the first machine is picked.
        var all = snap.Machines.ToList();
        var prev = DetailMachineCombo.SelectedItem as MachineRecord;
        DetailMachineCombo.ItemsSource = all;
        if (prev != null)
            DetailMachineCombo.SelectedItem = all.FirstOrDefault(m => m.Id == prev.Id) ?? DetailMachineCombo.SelectedItem;
        else if (all.Count > 0 && DetailMachineCombo.SelectedItem == null)
            DetailMachineCombo.SelectedIndex = 0;

        // Events apply only to the machine they were loaded for; a pick made during the pass keeps its own.
        if (board.DetailEvents is { } detailEvents &&
            DetailMachineCombo.SelectedItem is MachineRecord sel && sel.Id == board.DetailId)
        {
            ApplyDetailEvents(sel, detailEvents);
        }

        // The badge takes the collector status captured in the board, not the live App.Shop value.
        CollectorBadge.Text = UxCopy.CollectorFriendly(board.CollectorStatus);
    }

    /// <summary>Plain words for AlertEngine's alert types; any other type is shown as it is.</summary>
    private static string FriendlyAlertCategory(string alertType) => alertType switch
    {
        "CONNECTION_LOST" => "Connection lost",
        "ALARM" => "Alarm",
        "EXCESSIVE_IDLE" => "Idle too long",
        "MACHINE_DOWN" => "Machine down",
        _ => alertType
    };
}

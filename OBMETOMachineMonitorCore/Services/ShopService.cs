/*
 * Builds the shop's monitoring services around one shared database and license service, exposes
 * them to the UI, and coordinates the work that spans them. Starting collection also starts a
 * background loop that handles pending email alerts and due scheduled reports every 45 seconds.
 * Demo and live machines are kept apart: adding, starting and stopping the demo shop all check
 * which kind is present, and the snapshots count only one kind. The shop snapshot and command
 * center views are built from database reads, and the command center result is cached for 30
 * seconds. Dispose cancels the loop, then releases the collector and the database.
 */
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Intelligence;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;
using OBMETO.MachineMonitor.Core.Notifications;
using OBMETO.MachineMonitor.Core.Discovery;
using OBMETO.MachineMonitor.Core.Reporting;
using OBMETO.MachineMonitor.Core.Support;

namespace OBMETO.MachineMonitor.Core.Services;

/// <summary>
/// Facade the UI works through. Dispose releases only the collector and the database; the other
/// services are left to the garbage collector.
/// </summary>
public sealed class ShopService : IDisposable
{
    public MonitorDatabase Db { get; }
    public ILicenseService License { get; }
    public CollectorHost Collector { get; }
    public OeeEngine Oee { get; }
    public ObmetoIntelligenceService Intelligence { get; }
    public ReportExporter Reports { get; }
    public ReportPreferencesStore ReportPreferences { get; }
    public Core.UI.ViewPreferencesStore ViewPreferences { get; }
    public ReportScheduleService ReportSchedules { get; }
    public EmailAlertService Email { get; }
    public AnalyticsOrchestrator Analytics { get; }
    public PeriodAnalyticsService PeriodAnalytics { get; }
    /// <summary>
    /// These three come from property initializers, which run before the constructor body, and none
    /// of them takes the database or the license service.
    /// </summary>
    public Discovery.NetworkDiscoveryService Discovery { get; } = new();
    public Reporting.PdfReportExporter PdfReports { get; } = new();
    public AuthSession Auth { get; } = new();

    /// <summary>
    /// Handlers are attached to the collector's ShopChanged event, so the collector raises this
    /// event.
    /// </summary>
    public event Action? Changed
    {
        add => Collector.ShopChanged += value;
        remove => Collector.ShopChanged -= value;
    }

    /// <summary>
    /// Both paths are passed unchanged to the database and license service. Db and License are
    /// created first because almost every later service takes them. Oee and Analytics must exist
    /// before PeriodAnalytics is built.
    /// </summary>
    public ShopService(string? dbPath = null, string? licenseDir = null)
    {
        Db = new MonitorDatabase(dbPath);
        License = new LicenseService(licenseDir);
        Collector = new CollectorHost(Db, License);
        Oee = new OeeEngine(Db);
        Intelligence = new ObmetoIntelligenceService(License, new OpenAiCompatibleLlmClient(Db), Db);
        Reports = new ReportExporter(Db);
        Email = new EmailAlertService(Db);
        Analytics = new AnalyticsOrchestrator(Db, Oee);
        PeriodAnalytics = new PeriodAnalyticsService(Db, Oee, Analytics);
        ReportPreferences = new ReportPreferencesStore(Db, null);
        ViewPreferences = new UI.ViewPreferencesStore(Db, null);
        // The schedule service gets two delegates: a check that email delivery is configured, and
        // a sender that turns a report document into a plain-text email.
        ReportSchedules = new ReportScheduleService(Db, () =>
        {
            // Settings are reloaded on every check, so changes made in the settings screen apply
            // without a restart. Delivery counts as ready only when email is enabled and host,
            // sender and recipients are all non-blank.
            var s = Email.LoadSettings();
            return s.Enabled && !string.IsNullOrWhiteSpace(s.Host) && !string.IsNullOrWhiteSpace(s.FromAddress) && !string.IsNullOrWhiteSpace(s.ToAddresses);
        }, async (schedule, doc, ct) =>
        {
            // Each section contributes its title, its summary and at most its first 12 bullets. A
            // section with 20 bullets loses the last 8.
            var body = $"{doc.Title}\nMode: {doc.ModeLabel}\nRange: {doc.DateRangeLabel}\nGenerated: {doc.GeneratedAt:g}\n\n" +
                       string.Join("\n", doc.Sections.Select(sec => $"## {sec.Title}\n{sec.Summary}\n" + string.Join("\n", sec.Bullets.Take(12)))) +
                       "\n\nAnalytical estimates are not guaranteed savings.\nOBMETO Machine Monitor — Contoso Shopworks";
            await Email.SendAsync(null, $"[OBMETO Report] {doc.Kind} ({schedule.Cadence})", body, ct).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Custom bounds are only passed on to the range resolver. Force is forwarded, and the final
    /// argument to Build is fixed at true.
    /// </summary>
    public PeriodAnalyticsSnapshot GetPeriodAnalytics(
        DateRangePreset preset,
        DateTimeOffset? customFrom = null,
        DateTimeOffset? customTo = null,
        long? machineId = null,
        string? machineGroup = null,
        string? shiftName = null,
        bool force = false)
    {
        var range = DateRangeEngine.Resolve(preset, customFrom: customFrom, customTo: customTo);
        return PeriodAnalytics.Build(range, machineId, machineGroup, shiftName, force, true);
    }

    public ReportDocument BuildReport(ReportKind kind, PeriodAnalyticsSnapshot snap, long? machineId = null) =>
        ReportBuilder.Build(snap, kind, machineId);

    /// <summary>
    /// Only the document's Kind is used. The CSV content comes from the snapshot.
    /// </summary>
    public string ExportReportCsv(ReportDocument doc, PeriodAnalyticsSnapshot snap, string directory) =>
        Reports.ExportPeriodCsv(snap, doc.Kind, directory);

    public string ExportReportPdf(ReportDocument doc, string directory) => PdfReports.Export(doc, directory);

    /// <summary>
    /// Runs only when licensed with the Reports feature; otherwise due schedules stay due and are
    /// retried on every notifier pass. Each due schedule writes a PDF and a CSV into
    /// Documents\OBMETO Machine Monitor\Reports\Scheduled, then tries delivery.
    /// </summary>
    public async Task ProcessDueReportSchedulesAsync(CancellationToken ct = default)
    {
        if (!License.IsLicensed || !License.HasFeature(LicenseFeatures.Reports))
            return;

        // Due-ness is judged against local time, not UTC.
        var due = ReportSchedules.DueSchedules(DateTimeOffset.Now);
        if (due.Count == 0)
            return;

        // CreateDirectory does nothing when the folder already exists, so repeating it each pass
        // is harmless.
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "OBMETO Machine Monitor", "Reports", "Scheduled");
        Directory.CreateDirectory(dir);

        foreach (var schedule in due)
        {
            // Cancellation is only checked between schedules. A schedule already exporting
            // finishes unless delivery itself observes the token.
            ct.ThrowIfCancellationRequested();
            // Executive and Intelligence reports also need the Intelligence feature. Without it
            // they are marked as run with no file written, so they wait for their next due time
            // instead of being retried every pass.
            if ((schedule.Kind is ReportKind.Executive or ReportKind.Intelligence) &&
                !License.HasFeature(LicenseFeatures.Intelligence))
            {
                ReportSchedules.MarkRan(schedule.Id);
                continue;
            }

            // Force makes every schedule build fresh analytics rather than reuse a cached
            // snapshot. Schedules filter only by machine and shift, never by group.
            var snap = GetPeriodAnalytics(schedule.DateRangePreset, machineId: schedule.MachineId,
                shiftName: schedule.ShiftName, force: true);
            var doc = BuildReport(schedule.Kind, snap, schedule.MachineId);
            var pdfPath = ExportReportPdf(doc, dir);
            ExportReportCsv(doc, snap, dir);
            // The success flag is discarded and only the note is kept. For example, a note "Sent"
            // becomes "Sent · Saved: <pdf path>", and a blank note becomes "Saved: <pdf path>".
            var (_, deliverNote) = await ReportSchedules.TryDeliverAsync(schedule, doc, ct).ConfigureAwait(false);
            schedule.DeliveryNote = string.IsNullOrWhiteSpace(deliverNote) ? "Saved: " + pdfPath : deliverNote + " · Saved: " + pdfPath;
            // The schedule is saved with its note before it is marked as run. An exception thrown
            // earlier ends the whole pass, so that schedule and the rest stay due for the next
            // pass.
            ReportSchedules.SaveSchedule(schedule);
            ReportSchedules.MarkRan(schedule.Id);
        }
    }

    public void StartCollection()
    {
        Collector.Start();
        StartNotifier();
    }

    /// <summary>
    /// Cancellation stops the notifier at its next check or during its delay. The task is not
    /// awaited here.
    /// </summary>
    public void StopCollection()
    {
        Collector.Stop();
        _notifyCts?.Cancel();
    }

    /// <summary>
    /// These fields are shared by StartNotifier, StopCollection and Dispose.
    /// </summary>
    private CancellationTokenSource? _notifyCts;
    private Task? _notifyLoop;

    private void StartNotifier()
    {
        // A loop that is still running is reused, so calling StartCollection twice never starts a
        // second notifier. After StopCollection the old loop is left to finish on its cancelled
        // token and a later start creates a fresh token source and loop.
        if (_notifyLoop is { IsCompleted: false } && _notifyCts is { IsCancellationRequested: false })
            return;
        _notifyCts = new CancellationTokenSource();
        var ct = _notifyCts.Token;
        // The token is also given to Task.Run, so a source cancelled before the task starts
        // prevents the loop from running at all.
        _notifyLoop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Each step swallows its own exceptions, so one failing pass never ends the loop.
                // Alerts are handled before reports on every pass.
                try { await Email.ProcessPendingAlertsAsync(ct).ConfigureAwait(false); } catch { }
                try { await ProcessDueReportSchedulesAsync(ct).ConfigureAwait(false); } catch { }
                // Cancellation during the 45-second wait breaks out of the loop immediately
                // instead of finishing the wait.
                try { await Task.Delay(TimeSpan.FromSeconds(45), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    public bool IsDemoMode => DemoShopBootstrapper.IsDemoMode(Db);

    /// <summary>
    /// Each of these properties reads the machine list again. ShopModeLabel can trigger two reads.
    /// </summary>
    public bool HasLiveMachines => Db.GetMachines().Any(m => !m.IsDemo);

    public bool HasDemoMachines => Db.GetMachines().Any(m => m.IsDemo);

    /// <summary>
    /// Live machines take priority, so a shop holding both kinds reads "LIVE SHOP". "EMPTY" appears
    /// only when there are no machines and demo mode is off.
    /// </summary>
    public string ShopModeLabel => HasLiveMachines ? "LIVE SHOP" : (HasDemoMachines || IsDemoMode ? "DEMO" : "EMPTY");

    /// <summary>
    /// The checks run in order: license, then the Collect feature, then no live machines. The first
    /// check that fails decides the message.
    /// </summary>
    public (bool Ok, string Message, int Added) StartDemoShop()
    {
        if (!License.IsLicensed)
            return (false, "License required to start demo shop.", 0);
        if (!License.HasFeature(LicenseFeatures.Collect))
            return (false, "Collect feature required.", 0);
        if (HasLiveMachines)
            return (false, "LIVE SHOP machines are already configured. Remove live machines first before starting Demo Shop so demo history does not mix with production KPIs.", 0);

        // The demo shop is capped at the licence's machine limit.
        var (added, msg) = DemoShopBootstrapper.StartDemoShop(Db, License.Current.MaxMachines);
        // Collection is started, today's OEE recomputed and both caches cleared only when at least
        // one machine was added.
        if (added > 0)
        {
            StartCollection();
            Oee.RecomputeAllToday();
            PeriodAnalytics.InvalidateCache();
            _commandCenterCache = null;
        }

        // Ok is also true when nothing was added but demo mode is already on, so repeating the
        // call still reports success.
        return (added > 0 || IsDemoMode, msg, added);
    }

    /// <summary>
    /// No license check is made and Ok is always true. Caches are cleared even when nothing was
    /// removed, and collection is not stopped.
    /// </summary>
    public (bool Ok, string Message, int Removed) StopDemoShop()
    {
        var removed = DemoShopBootstrapper.StopDemoShop(Db);
        PeriodAnalytics.InvalidateCache();
        _commandCenterCache = null;
        var message = removed == 0
            ? "No demo machines to remove."
            : $"Removed {removed} demo machine(s). Live MTConnect machines were left untouched.";
        return (true, message, removed);
    }

    public ShopSnapshot GetShopSnapshot(bool includeDowntimePareto = true)
    {
        var machines = Db.GetMachines();
        var hasLive = machines.Any(m => !m.IsDemo);
        // With any live machine present, demo machines are excluded from every count. Otherwise
        // every machine is a demo machine and all of them are used.
        var activeMachines = hasLive ? machines.Where(m => !m.IsDemo).ToList() : machines.Where(m => m.IsDemo).ToList();
        var machineIds = activeMachines.Select(m => m.Id).ToHashSet();
        var running = activeMachines.Count(m => m.CurrentState == MachineState.Running);
        var idle = activeMachines.Count(m => m.CurrentState is MachineState.Idle or MachineState.Hold);
        var alarm = activeMachines.Count(m => m.CurrentState == MachineState.Alarm);
        var offline = activeMachines.Count(m => m.CurrentState == MachineState.Offline);
        // Down counts Unknown, Stopped, Alarm and Offline, so it overlaps the Alarm and Offline counts and
        // includes states that no other bucket counts. Idle includes Hold.
        var down = activeMachines.Count(m => m.CurrentState is MachineState.Unknown or MachineState.Stopped or MachineState.Alarm or MachineState.Offline);

        var topDowntime = new List<(string Category, double Seconds)>();
        if (includeDowntimePareto && machineIds.Count > 0)
        {
            // Today starts at local midnight (Date has kind Unspecified, read as local time).
            var since = DateTimeOffset.Now.Date;
            var downtime = Db.GetDowntime(null, since, DateTimeOffset.UtcNow)
                .Where(d => machineIds.Contains(d.MachineId));
            // A duration is taken from the recorded seconds when present. Otherwise an open event
            // runs to now and a closed event runs from start to end. An open event started 10
            // minutes ago adds 600 seconds to its category.
            topDowntime = downtime
                .GroupBy(d => d.Category)
                .Select(g => (g.Key, g.Sum(x => x.DurationSeconds ?? (x.EndedAt == null ? (DateTimeOffset.UtcNow - x.StartedAt).TotalSeconds : (x.EndedAt.Value - x.StartedAt).TotalSeconds))))
                .OrderByDescending(x => x.Item2)
                .ToList();
        }

        // With no downtime this is the default tuple, whose null Category removes the downtime
        // part of the banner.
        var topDown = topDowntime.FirstOrDefault();
        // The worst machine is chosen by order: alarm, then offline, then idle or hold, with
        // Unknown and Stopped last. Ties keep the database's order because OrderBy is stable.
        var culprit = activeMachines
            .Where(m => m.CurrentState != MachineState.Running)
            .OrderByDescending(m => m.CurrentState == MachineState.Alarm)
            .ThenByDescending(m => m.CurrentState == MachineState.Offline)
            .ThenByDescending(m => m.CurrentState is MachineState.Idle or MachineState.Hold)
            .FirstOrDefault();
        var shopMode = hasLive ? "LIVE SHOP" : "DEMO";
        string banner;
        if (machines.Count == 0)
            banner = "No machines yet. Start Demo Shop to tour offline, or Connect when on the shop network (LIVE SHOP).";
        else if (culprit is null)
            banner = hasLive ? "LIVE SHOP — all monitored machines look productive." : "DEMO SHOP — all cells look productive right now. Watch the timeline; states will keep changing.";
        else
            banner = $"{shopMode} · Losing production on {culprit.Name}: {culprit.CurrentState.ToString().ToUpperInvariant()}" +
                        (topDown.Category is null ? "" : $" · Today's top downtime: {topDown.Category} ({topDown.Seconds / 60:0.0} min)") +
                        $" · Program {culprit.CurrentProgram ?? "—"}";

        // Twenty active alerts are fetched before the machine filter, so fewer than 20 can remain.
        // When there are no active machines, no filter is applied.
        return new ShopSnapshot
        {
            Running = running,
            Idle = idle,
            Down = down,
            Alarm = alarm,
            Offline = offline,
            Machines = activeMachines,
            ActiveAlerts = Db.GetAlerts(20, activeOnly: true).Where(a => machineIds.Count == 0 || machineIds.Contains(a.MachineId)).ToList(),
            TopDowntime = topDowntime.Take(5).ToList(),
            LossBanner = banner
        };
    }

    public async Task<(bool Ok, string Message, MachineRecord? Machine)> TestAndAddAsync(string name, string host, int port,
        string? path = null, bool demo = false, CancellationToken ct = default)
    {
        if (!License.IsLicensed)
            return (false, "License required.", null);
        // The machine limit is checked before the demo branch, so demo additions count against it
        // too.
        if (!License.CanAddMachine(Db.CountMachines()))
            return (false, License.MachineLimitReachedMessage(), null);

        // A demo machine needs no network probe and skips the check against mixing demo and live
        // machines.
        if (demo)
        {
            var demoM = new MachineRecord
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Demo CNC" : name,
                IpAddress = "127.0.0.1",
                Port = 0,
                EndpointUrl = "demo://local",
                Make = "OBMETO",
                Model = "Simulator",
                IsDemo = true,
                Enabled = true,
                IdealCycleSeconds = 120,
                CreatedAt = DateTimeOffset.UtcNow,
                CurrentState = MachineState.Idle,
                PartCount = "0"
            };
            demoM.Id = Db.AddMachine(demoM);
            return (true, "Demo machine added.", demoM);
        }

        if (IsDemoMode || HasDemoMachines)
            return (false, "DEMO mode is active. Stop Demo Shop before adding a live MTConnect machine so demo history does not mix with LIVE SHOP production data.", null);

        var url = MtConnectDiagnostics.BuildEndpoint(host, port, path);
        var diag = await MtConnectDiagnostics.DiagnoseAsync(host, port, path, ct: ct).ConfigureAwait(false);
        // A reachable agent that reports no data items is still refused.
        if (!diag.ProbeOk || diag.DataItemCount == 0)
            return (false, diag.Summary + (string.IsNullOrEmpty(diag.Error) ? "" : " (" + diag.Error + ")"), null);

        var uri = new Uri(url);
        var m = new MachineRecord
        {
            Name = string.IsNullOrWhiteSpace(name) ? diag.DeviceName ?? uri.Host : name,
            IpAddress = uri.Host,
            Port = uri.IsDefaultPort ? 80 : uri.Port,
            EndpointUrl = url,
            MtconnectUuid = diag.Uuid,
            DeviceName = diag.DeviceName,
            Make = diag.Manufacturer,
            Model = diag.Model,
            Enabled = true,
            IsDemo = false,
            CreatedAt = DateTimeOffset.UtcNow
        };
        m.Id = Db.AddMachine(m);
        return (true, diag.Summary + " Added " + m.Name + ".", m);
    }

    /// <summary>A machine's events inside the preset's range, newest first, for the detail panel.</summary>
    public List<MachineEventRecord> GetMachineEvents(long machineId, DateRangePreset preset)
    {
        var range = DateRangeEngine.Resolve(preset);
        // Only the events the database returns within the 5000 limit are filtered, so a range
        // holding more events can come back incomplete.
        return Db.GetEvents(machineId, 5000).Where(e => e.TsUtc >= range.From && e.TsUtc <= range.To).ToList();
    }

    public string ExportSupportZip(string destinationZipPath, string? notes = null)
    {
        return DiagnosticsExport.WriteZip(Db, License, Collector, destinationZipPath, notes);
    }

    public OBMETO.MachineMonitor.Core.Domain.CommandCenterSnapshot GetCommandCenter(bool force = false)
    {
        // A cached result younger than 30 seconds is returned unless force is set. Starting or
        // stopping the demo shop clears the cache.
        if (!force && _commandCenterCache is { } cached &&
            DateTimeOffset.UtcNow - _commandCenterCacheAt < TimeSpan.FromSeconds(30))
            return cached;
        var hasLive = HasLiveMachines;
        var label = ShopModeLabel;
        _commandCenterCache = Analytics.BuildCommandCenter(label, hasLive);
        _commandCenterCacheAt = DateTimeOffset.UtcNow;
        return _commandCenterCache;
    }

    private OBMETO.MachineMonitor.Core.Domain.CommandCenterSnapshot? _commandCenterCache;
    /// <summary>
    /// MinValue makes the first call rebuild even before any cache exists.
    /// </summary>
    private DateTimeOffset _commandCenterCacheAt = DateTimeOffset.MinValue;

    /// <summary>Stops the collector and the notifier loop, then closes the database.</summary>
    public void Dispose()
    {
        // The database is disposed last because the collector uses it.
        _notifyCts?.Cancel();
        Collector.Dispose();
        Db.Dispose();
    }
}

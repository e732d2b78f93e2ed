using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Collection;

/// <summary>
/// Live half of the collector, beside DemoSimulator: each pass reads /current from every enabled
/// non-demo machine and writes what it maps to through the engines. A failed or timed-out read
/// counts as not connected and keeps the machine's last known values.
/// </summary>
public sealed class LiveMachinePoller
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly MonitorDatabase _db;
    private readonly EventEngine _events;
    private readonly AlertEngine _alerts;
    private readonly Action _changed;

    public LiveMachinePoller(MonitorDatabase db, EventEngine events, AlertEngine alerts, Action changed)
    {
        _db = db; _events = events; _alerts = alerts; _changed = changed;
    }

    /// <summary>Machines that answered and machines polled in the last pass.</summary>
    public (int Connected, int Polled) LastPass { get; private set; }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollOnceAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch { /* a bad pass never ends collection */ }
            try { await Task.Delay(Interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task PollOnceAsync(CancellationToken ct)
    {
        var machines = _db.GetMachines().Where(m => m.Enabled && !m.IsDemo).ToList();
        if (machines.Count == 0)
        {
            LastPass = (0, 0);
            return;
        }
        // Reads run side by side so one slow machine does not hold up the others; the writes
        // below stay on this one thread.
        using var client = new MtConnectClient(TimeSpan.FromSeconds(4));
        var reads = await Task.WhenAll(machines.Select(m => client.CurrentAsync(EndpointOf(m), ct))).ConfigureAwait(false);
        for (var i = 0; i < machines.Count; i++)
            Apply(machines[i], reads[i]);
        LastPass = (reads.Count(r => r.Success), machines.Count);
        _changed();
    }

    private static string EndpointOf(MachineRecord m) =>
        string.IsNullOrWhiteSpace(m.EndpointUrl) ? MtConnectDiagnostics.BuildEndpoint(m.IpAddress, m.Port, null) : m.EndpointUrl;

    private void Apply(MachineRecord m, MtConnectCurrentResult read)
    {
        var now = DateTimeOffset.UtcNow;
        var connected = read.Success;
        var values = ObservationNormalizer.ToTypeMap(read.Observations);
        var state = StateMapper.Map(values, connected);
        var program = values.GetValueOrDefault("PROGRAM") ?? m.CurrentProgram;

        _events.Apply(m.Id, state, program, connected ? null : read.Error);
        _db.UpdateMachineLive(m.Id, state, program,
            values.GetValueOrDefault("PART_COUNT") ?? m.PartCount,
            values.GetValueOrDefault("EXECUTION") ?? m.Execution,
            values.GetValueOrDefault("CONTROLLER_MODE") ?? m.Mode,
            values.GetValueOrDefault("AVAILABILITY") ?? m.Availability,
            connected ? null : read.Error,
            connected ? now : m.LastSeenAt ?? m.CreatedAt);
        if (connected)
        {
            _db.InsertMachineData(m.Id, now, values);
            if (values.TryGetValue("CONDITION_SEVERITY", out var severity))
                _db.UpsertAlarm(m.Id, severity == "FAULT" ? "Fault" : "Warning", ConditionType(read), $"{m.Name}: condition {severity}", true);
            else
                _db.UpsertAlarm(m.Id, "Normal", null, null, false);
        }
        _alerts.Evaluate(_db.GetMachine(m.Id) ?? m, state, connected);
    }

    /// <summary>The type of the first condition that reports a fault or warning.</summary>
    private static string? ConditionType(MtConnectCurrentResult read) => read.Observations
        .FirstOrDefault(o => o.Category == "CONDITION" && (o.Value ?? "").ToUpperInvariant() is "FAULT" or "UNAVAILABLE" or "WARNING")?.Type;
}

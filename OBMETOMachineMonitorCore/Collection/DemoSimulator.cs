/*
 * Every three seconds, a background loop reloads the machine list and advances each enabled demo
 * machine by one simulated tick. A tick draws the next state from a per-machine random generator
 * and a personality read from settings. It then builds a set of MTConnect-style readings and
 * pushes them into the event engine, the live machine row, the data history and the alarm table,
 * in that order. Finally it re-reads the machine, runs alert evaluation on it, and invokes the
 * change callback.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Collection;

/// <summary>Synthetic MTConnect data generator for demo machines. State changes vary by
/// machine personality so each demo machine behaves differently.</summary>
public sealed class DemoSimulator
{
    private readonly MonitorDatabase _db;
    private readonly EventEngine _events;
    private readonly AlertEngine _alerts;
    private readonly Action _changed;
    private Task? _loop;
    /// <summary>
    /// Generators are cached by machine id so each machine keeps one random sequence for the life
    /// of the simulator; only Tick reads or writes this dictionary.
    /// </summary>
    private readonly Dictionary<long, Random> _rngByMachine = new();

    public DemoSimulator(MonitorDatabase db, EventEngine events, AlertEngine alerts, Action changed)
    {
        _db = db; _events = events; _alerts = alerts; _changed = changed;
    }

    public void Start(CancellationToken ct)
    {
        // The task is stored but not awaited, so Start returns at once; if the token is already
        // cancelled, the task never runs.
        _loop = Task.Run(() => RunAsync(ct), ct);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The list is fetched again on every pass, so enabling or disabling a demo machine
                // takes effect on the next pass; because the catch sits outside the loop, an
                // exception on one machine skips the rest for that pass.
                foreach (var m in _db.GetMachines().Where(x => x.Enabled && x.IsDemo))
                    Tick(m);
            }
            catch { /* demo loop never throws into the service */ }
            // Cancellation during the wait throws OperationCanceledException, which ends the loop
            // instead of waiting another cycle.
            try { await Task.Delay(3000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Tick(MachineRecord m)
    {
        if (!_rngByMachine.TryGetValue(m.Id, out var rng))
            _rngByMachine[m.Id] = rng = new Random((int)(m.Id * 9973 + DateTime.UtcNow.DayOfYear));

        // A missing setting yields "steady", and any unrecognised value also falls to the steady
        // table in NextState.
        var personality = _db.GetSetting($"demo.personality.{m.Id}") ?? "steady";
        var roll = rng.NextDouble();
        var newState = NextState(m.CurrentState, personality, roll);
        // A program is only picked while the machine has none, so it stays fixed once stored.
        var program = m.CurrentProgram ?? PickProgram(m.Name, rng);
        // A non-numeric or missing count restarts at 0; a running tick then adds one part with 18%
        // probability.
        var partCount = int.TryParse(m.PartCount, out var pc) ? pc : 0;
        if (newState == MachineState.Running && rng.NextDouble() < 0.18) partCount++;

        // Next excludes its upper bound, so feedrate spans 700–1199 and spindle speed 1000–3999
        // while running, otherwise "0".
        var feedrate = newState == MachineState.Running ? (700 + rng.Next(0, 500)).ToString() : "0";
        var spindleSpeed = newState == MachineState.Running ? (1000 + rng.Next(0, 3000)).ToString() : "0";
        var toolNumber = (1 + rng.Next(0, 20)).ToString();

        var detail = new Dictionary<string, string>
        {
            ["AVAILABILITY"] = "AVAILABLE",
            ["EXECUTION"] = newState switch
            {
                MachineState.Running => "ACTIVE",
                MachineState.Hold => "FEED_HOLD",
                MachineState.Stopped => "STOPPED",
                MachineState.Alarm => "INTERRUPTED",
                _ => "READY",
            },
            ["CONTROLLER_MODE"] = "AUTOMATIC",
            ["PROGRAM"] = program,
            ["PART_COUNT"] = partCount.ToString(),
            ["EMERGENCY_STOP"] = newState == MachineState.Alarm && rng.NextDouble() < 0.25
                ? "TRIGGERED" : "ARMED",
            ["PATH_FEEDRATE"] = feedrate,
            ["ROTARY_VELOCITY"] = spindleSpeed,
            ["PATH_FEEDRATE_OVERRIDE"] = (85 + rng.Next(0, 30)).ToString(),
            ["ROTARY_VELOCITY_OVERRIDE"] = "100",
            ["TOOL_NUMBER"] = toolNumber,
        };

        // A state change gets a descriptive text; an unchanged state is tagged "demo-live".
        var detailText = newState != m.CurrentState ? DetailFor(newState, personality) : "demo-live";
        _events.Apply(m.Id, newState, program, detailText);
        _db.UpdateMachineLive(m.Id, newState, program, partCount.ToString(),
            detail["EXECUTION"], detail["CONTROLLER_MODE"], detail["AVAILABILITY"],
            null, DateTimeOffset.UtcNow);
        _db.InsertMachineData(m.Id, DateTimeOffset.UtcNow, detail);
        if (newState == MachineState.Alarm)
            _db.UpsertAlarm(m.Id, "Fault", "SYSTEM", DetailFor(newState, personality) ?? "Demo alarm condition", true);
        else
            _db.UpsertAlarm(m.Id, "Normal", null, null, false);

        // The machine is re-read after UpdateMachineLive so alert evaluation sees the values
        // written this tick.
        var updated = _db.GetMachine(m.Id);
        _alerts.Evaluate(updated, newState, true);
        _changed();
    }

    /// <summary>
    /// Nested thresholds split one roll into bands, e.g. troubled and Running: 0.10 goes Idle, 0.15
    /// goes Alarm, 0.30 stays Running.
    /// </summary>
    private static MachineState NextState(MachineState current, string personality, double roll) =>
        personality switch
        {
            // Troubled: frequent alarms, short runs.
            "troubled" => current switch
            {
                MachineState.Offline or MachineState.Unknown => MachineState.Idle,
                MachineState.Running => roll < 0.18 ? (roll < 0.12 ? MachineState.Idle : MachineState.Alarm) : current,
                MachineState.Alarm => roll < 0.4 ? MachineState.Idle : (roll < 0.55 ? MachineState.Running : current),
                MachineState.Idle => roll < 0.55 ? (roll < 0.45 ? MachineState.Running : MachineState.Alarm) : current,
                _ => current,
            },
            // Setup: extended idle and holds between short runs.
            "setup" => current switch
            {
                MachineState.Offline or MachineState.Unknown => MachineState.Idle,
                MachineState.Running => roll < 0.28 ? (roll < 0.2 ? MachineState.Idle : MachineState.Hold) : current,
                MachineState.Idle => roll < 0.35 ? MachineState.Running : current,
                MachineState.Hold => roll < 0.7 ? (roll < 0.5 ? MachineState.Idle : MachineState.Running) : current,
                _ => current,
            },
            // Producer: long steady runs.
            "producer" => current switch
            {
                MachineState.Offline or MachineState.Unknown => MachineState.Running,
                MachineState.Running => roll < 0.08 ? (roll < 0.06 ? MachineState.Idle : MachineState.Stopped) : current,
                MachineState.Idle => roll < 0.7 ? MachineState.Running : current,
                MachineState.Stopped => roll < 0.75 ? MachineState.Running : current,
                _ => current,
            },
            // Steady: frequent short-to-medium runs.
            _ => current switch
            {
                MachineState.Offline or MachineState.Unknown => MachineState.Idle,
                MachineState.Running => roll < 0.11 ? (roll < 0.09 ? MachineState.Idle : MachineState.Hold) : current,
                MachineState.Idle => roll < 0.55 ? MachineState.Running : current,
                MachineState.Hold => roll < 0.6 ? MachineState.Running : current,
                MachineState.Stopped => roll < 0.5 ? MachineState.Running : current,
                MachineState.Alarm => roll < 0.45 ? MachineState.Idle : current,
                _ => current,
            },
        };

    private static string? DetailFor(MachineState state, string personality) => state switch
    {
        MachineState.Alarm => personality == "troubled" ? "Tool life / load alarm (demo)" : "System alarm (demo)",
        MachineState.Idle => personality == "setup" ? "Setup / awaiting operator (demo)" : "Idle (demo)",
        MachineState.Hold => "Feed hold (demo)",
        MachineState.Stopped => "Program stop (demo)",
        MachineState.Running => "Cycle active (demo)",
        _ => "demo",
    };

    /// <summary>
    /// Digit checks run in order, so a name such as "#12" matches the '1' family before '2'.
    /// </summary>
    private static string PickProgram(string name, Random rng)
    {
        // Different machines favor different program families so the fleet looks varied.
        string[] pool = name.Contains('#') && name.Contains('1') ? new[] { "O6101-BRACKET", "O6102-BRACKET-OP2" }
            : name.Contains('#') && name.Contains('2') ? new[] { "O7204-SHAFT", "O7205-SHAFT-FIN" }
            : name.Contains('#') && name.Contains('3') ? new[] { "O8012-HOUSING", "O8013-HOUSING-FIN" }
            : name.Contains('#') && name.Contains('4') ? new[] { "O5508-PLATE", "O5509-PLATE-DRILL" }
            : new[] { $"O{rng.Next(5000, 9000)}" };
        // Each pool entry is equally likely; the fallback pool has one random number in
        // O5000–O8999.
        return pool[rng.Next(pool.Length)];
    }
}

/*
 * Builds a simulated shop of up to four machines and backdates about six hours of history for
 * each, using the same database calls a live cell feeds. StartDemoShop refuses if demo machines
 * already exist or the license count leaves no room. Otherwise it adds machine records, stores a
 * personality per machine id, and calls SeedShiftHistory. That method walks the scripted segments
 * from BuildScript and writes state-change events, downtime spans, alarms, alerts and data rows
 * built by LiveMap, then sets the live row. StopDemoShop deletes demo machines and clears the mode
 * flag.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Collection;

/// <summary>
/// Seeds a convincing Mazak-style shop — offline simulator that drives the
/// same persistence as a live cell (downtime, alarms, live row, history).
/// </summary>
public static class DemoShopBootstrapper
{
    /// <summary>
    /// IdealCycle is in seconds, and the history's part count starts 18 below StartParts.
    /// </summary>
    private sealed record DemoSpec(
        string Name,
        string Model,
        string Control,
        string Program,
        double IdealCycle,
        MachineState StartState,
        int StartParts,
        string Personality);

    /// <summary>
    /// Order matters: when the license budget is short, Take keeps the first entries. Each
    /// Personality picks a script in BuildScript, and "steady" has no case of its own, so it falls
    /// to the default script.
    /// </summary>
    private static readonly DemoSpec[] Specs =
    [
        new("Mazak #1", "VCN-530C", "SmoothC", "O6101-BRACKET", 95, MachineState.Running, 42, "steady"),
        new("Mazak #2", "QT-250MSY", "SmoothX", "O7204-SHAFT", 140, MachineState.Running, 28, "producer"),
        new("Mazak #3", "Integrex i-200", "SmoothX", "O8012-HOUSING", 210, MachineState.Idle, 11, "setup"),
        new("Mazak #4", "Variaxis C-600", "SmoothG", "O5508-PLATE", 180, MachineState.Alarm, 19, "troubled"),
    ];

    /// <summary>
    /// Returns how many machines were added and a message for the user. Either refusal returns 0
    /// and writes nothing to the database.
    /// </summary>
    public static (int Added, string Summary) StartDemoShop(MonitorDatabase db, int maxMachinesAllowed)
    {
        // Any demo machine already present blocks a second seeding until StopDemoShop removes
        // them.
        var existingDemo = db.GetMachines().Count(m => m.IsDemo);
        if (existingDemo > 0)
        {
            return (0, $"Demo shop already running ({existingDemo} demo machine(s)). Use Stop Demo Shop to reset.");
        }

        // The budget counts every machine, demo or not. For example, a limit of 5 with 3 machines
        // gives 2, so only Mazak #1 and #2 are created.
        var budget = maxMachinesAllowed - db.CountMachines();
        if (budget <= 0)
        {
            return (0, $"License machine limit reached ({maxMachinesAllowed}). Remove a machine or raise the license limit.");
        }

        // Math.Min caps the count at the four specs when the budget is larger.
        var spawn = Specs.Take(Math.Min(Specs.Length, budget)).ToList();

        var added = 0;
        // All machines share one timestamp, so their histories end at the same instant as their
        // live rows.
        var now = DateTimeOffset.UtcNow;
        foreach (var spec in spawn)
        {
            var m = new MachineRecord
            {
                Name = spec.Name,
                IpAddress = "demo",
                Port = 0,
                EndpointUrl = "demo://" + spec.Name.Replace(" ", "").ToLowerInvariant(),
                DeviceName = spec.Name,
                Make = "Mazak",
                Model = spec.Model,
                ControlModel = spec.Control,
                IsDemo = true,
                Enabled = true,
                IdealCycleSeconds = spec.IdealCycle,
                CreatedAt = now,
                CurrentState = spec.StartState,
                CurrentProgram = spec.Program,
                PartCount = spec.StartParts.ToString(),
                Execution = ExecutionFor(spec.StartState),
                Mode = "AUTOMATIC",
                Availability = "AVAILABLE",
                LastSeenAt = now,
            };
            // The Id returned here must be set before the personality key and the history are
            // written, since both use it.
            m.Id = db.AddMachine(m);
            db.SetSetting($"demo.personality.{m.Id}", spec.Personality);
            SeedShiftHistory(db, m, spec, now);
            added++;
        }

        // The flag and the round-trip ("o") start time are written even when the loop added fewer
        // machines than there are specs.
        db.SetSetting("demo.mode", "1");
        db.SetSetting("demo.started_at", now.ToString("o"));

        return (added, $"Demo shop started with {added} Mazak-style cells. Live simulation is running offline — no shop network required.");
    }

    /// <summary>
    /// Returns the number of machines deleted. The mode flag is cleared after the deletion.
    /// </summary>
    public static int StopDemoShop(MonitorDatabase db)
    {
        var removed = db.DeleteDemoMachines();
        db.SetSetting("demo.mode", "0");
        return removed;
    }

    /// <summary>
    /// Either the flag or a remaining demo machine is enough to report demo mode.
    /// </summary>
    public static bool IsDemoMode(MonitorDatabase db) =>
        db.GetSetting("demo.mode") == "1" ||
        db.GetMachines().Any(m => m.IsDemo);

    /// <summary>
    /// Backfills a believable shift of demo history so history views and downtime summaries have shape.
    /// </summary>
    private static void SeedShiftHistory(MonitorDatabase db, MachineRecord m, DemoSpec spec, DateTimeOffset now)
    {
        // The state begins as Idle, so a script that opens with Running records an Idle-to-Running
        // event at the six-hour mark.
        var cursor = now.AddHours(-6);
        var state = MachineState.Idle;
        var program = spec.Program;
        // History starts 18 parts below StartParts, never below zero, and each running sample
        // adds one part. For example, a start of 42 gives 24. The live row carries on from the last.
        var parts = Math.Max(0, spec.StartParts - 18);
        // The seed mixes the machine id with the day of the month, so a given machine reseeded on
        // the same day gets the same jitter and tag values.
        var rng = new Random((int)(m.Id * 7919L + now.Day));

        foreach (var seg in BuildScript(spec.Personality, program))
        {
            // The end is clamped so no segment runs past now. The shown scripts total 208 to 355
            // minutes, which is under six hours.
            var segEnd = cursor.AddMinutes(seg.Minutes);
            if (segEnd > now)
            {
                segEnd = now;
            }

            // Events and downtime are written only on a change, so two consecutive segments with
            // the same state merge into one span.
            if (state != seg.State)
            {
                db.InsertEvent(new MachineEventRecord
                {
                    MachineId = m.Id,
                    TsUtc = cursor,
                    EventType = "STATE_CHANGE",
                    FromState = state.ToString(),
                    ToState = seg.State.ToString(),
                    Program = program,
                    Detail = seg.Detail,
                });

                // Moving from a loss state to a productive one closes the open downtime at the
                // segment start.
                if (StateMapper.IsProductionLoss(state) && !StateMapper.IsProductionLoss(seg.State))
                {
                    db.EndOpenDowntime(m.Id, cursor);
                }

                if (!StateMapper.IsProductionLoss(state) && StateMapper.IsProductionLoss(seg.State))
                {
                    db.StartDowntime(m.Id, cursor, StateMapper.DowntimeCategory(seg.State), seg.Detail);
                }
                else if (StateMapper.IsProductionLoss(state) && StateMapper.IsProductionLoss(seg.State) && state != seg.State)
                {
                    // Moving between two different loss states, such as Alarm to Idle, closes the
                    // old downtime and opens one with the new category at the same instant.
                    db.EndOpenDowntime(m.Id, cursor);
                    db.StartDowntime(m.Id, cursor, StateMapper.DowntimeCategory(seg.State), seg.Detail);
                }

                if (seg.State == MachineState.Alarm)
                {
                    // The alarm stays active until a later segment leaves Alarm and the Normal
                    // upsert below clears it.
                    db.UpsertAlarm(m.Id, "Fault", "SYSTEM", seg.Detail ?? "Demo alarm", true);
                    db.InsertAlert(new AlertRecord
                    {
                        MachineId = m.Id,
                        TsUtc = cursor,
                        AlertType = "ALARM",
                        Severity = "Critical",
                        Message = $"{m.Name}: {seg.Detail ?? "Alarm"}",
                    });
                }
                else if (state == MachineState.Alarm)
                {
                    db.UpsertAlarm(m.Id, "Normal", null, null, false);
                }

                state = seg.State;
            }

            if (seg.State == MachineState.Running)
            {
                // There is one sample per ideal cycle, with the cycle floored at 30 seconds and at
                // least one sample. For example, a 40-minute segment with a 210-second cycle gives
                // 2400 / 210 = 11 samples, and each sample adds a part.
                var pts = Math.Max(1, (int)(seg.Minutes * 60.0 / Math.Max(30, spec.IdealCycle)));
                // This is the spacing in minutes between samples: 40 / 11 ≈ 3.64 in the example
                // above.
                var step = seg.Minutes / Math.Max(1, pts);
                for (var i = 0; i < pts; i++)
                {
                    parts += 1;
                    // With the 0.12 spread the factor lies between about 0.958 and 1.078. A draw
                    // of 0.85 gives 1 + 0.5 × 0.12 = 1.06, so sample i lands at step × (i + 1.06).
                    var jitter = 1.0 + ((rng.NextDouble() - 0.35) * (spec.Personality == "degraded" ? 0.45 : 0.12));
                    var ts = cursor.AddMinutes(step * (i + jitter));
                    // Jitter on the last sample can push it past the segment end, and this clamp
                    // only keeps it from passing now.
                    if (ts > now)
                    {
                        ts = now;
                    }

                    db.InsertMachineData(m.Id, ts, LiveMap(seg.State, program, parts, rng));
                }
            }
            else
            {
                // A non-running segment gets a single sample 30 seconds before its end, with the
                // part count unchanged.
                db.InsertMachineData(m.Id, segEnd.AddSeconds(-30), LiveMap(seg.State, program, parts, rng));
            }

            // The loop stops once the cursor reaches now, even if script segments remain.
            cursor = segEnd;
            if (cursor >= now)
            {
                break;
            }
        }

        // Closes any downtime the script's final segment left open when the machine is meant to
        // start in a productive state.
        if (!StateMapper.IsProductionLoss(spec.StartState))
        {
            db.EndOpenDowntime(m.Id, now);
        }

        // The live row is forced to the spec's start state, whatever the script's last segment
        // was, and keeps the history's last part count.
        db.UpdateMachineLive(
            m.Id,
            spec.StartState,
            program,
            parts.ToString(),
            ExecutionFor(spec.StartState),
            "AUTOMATIC",
            "AVAILABLE",
            null,
            now);

        // Alarm and Idle starts get a current downtime and alert backdated 12 and 26 minutes, with
        // the idle alert 8 minutes back. A script that already ends in Alarm left its downtime
        // open and its alert raised, so neither is added a second time.
        if (spec.StartState == MachineState.Alarm && state != MachineState.Alarm)
        {
            db.UpsertAlarm(m.Id, "Fault", "SYSTEM", "Tool life / load alarm (demo)", true);
            db.StartDowntime(m.Id, now.AddMinutes(-12), "ALARM", "Tool life / load alarm (demo)");
            db.InsertAlert(new AlertRecord
            {
                MachineId = m.Id,
                TsUtc = now.AddMinutes(-12),
                AlertType = "ALARM",
                Severity = "Critical",
                Message = $"{m.Name}: Tool life / load alarm (demo)",
            });
        }
        else if (spec.StartState == MachineState.Idle)
        {
            db.StartDowntime(m.Id, now.AddMinutes(-26), "IDLE", "Awaiting operator / setup (demo)");
            db.InsertAlert(new AlertRecord
            {
                MachineId = m.Id,
                TsUtc = now.AddMinutes(-8),
                AlertType = "EXCESSIVE_IDLE",
                Severity = "Warning",
                Message = $"{m.Name}: Idle beyond threshold (demo)",
            });
        }
    }

    /// <summary>
    /// Minutes is the planned length of the segment. Detail feeds the event, the downtime reason
    /// and the alarm text, and it may be null.
    /// </summary>
    private sealed record ScriptStep(MachineState State, double Minutes, string? Detail);

    /// <summary>
    /// The "troubled" script ends in Alarm, so for Mazak #4 the Alarm branch after the history adds
    /// no second downtime or alert.
    /// </summary>
    private static List<ScriptStep> BuildScript(string personality, string program) => personality switch
    {
        "troubled" =>
        [
            new ScriptStep(MachineState.Running, 40, $"Cycle start {program}"),
            new ScriptStep(MachineState.Idle, 8, "Tool change"),
            new ScriptStep(MachineState.Running, 35, null),
            new ScriptStep(MachineState.Alarm, 14, "Spindle load alarm"),
            new ScriptStep(MachineState.Idle, 6, "Alarm cleared — inspect"),
            new ScriptStep(MachineState.Running, 50, null),
            new ScriptStep(MachineState.Idle, 12, "Waiting on material"),
            new ScriptStep(MachineState.Running, 45, null),
            new ScriptStep(MachineState.Alarm, 12, "Tool life / load alarm (demo)"),
        ],
        "setup" =>
        [
            new ScriptStep(MachineState.Idle, 55, "Setup / first-article"),
            new ScriptStep(MachineState.Running, 25, $"Prove-out {program}"),
            new ScriptStep(MachineState.Hold, 8, "Feed hold — measure"),
            new ScriptStep(MachineState.Idle, 20, "Offset adjust"),
            new ScriptStep(MachineState.Running, 70, null),
            new ScriptStep(MachineState.Idle, 30, "Awaiting operator / setup (demo)"),
        ],
        "producer" =>
        [
            new ScriptStep(MachineState.Running, 90, $"Production {program}"),
            new ScriptStep(MachineState.Idle, 5, "Tool change"),
            new ScriptStep(MachineState.Running, 85, null),
            new ScriptStep(MachineState.Idle, 4, "Chip clear"),
            new ScriptStep(MachineState.Running, 95, null),
            new ScriptStep(MachineState.Stopped, 6, "Program stop"),
            new ScriptStep(MachineState.Running, 70, null),
        ],
        _ =>
        [
            new ScriptStep(MachineState.Running, 70, $"Production {program}"),
            new ScriptStep(MachineState.Idle, 7, "Part unload"),
            new ScriptStep(MachineState.Running, 65, null),
            new ScriptStep(MachineState.Idle, 9, "Tool change"),
            new ScriptStep(MachineState.Running, 80, null),
            new ScriptStep(MachineState.Hold, 5, "Feed hold"),
            new ScriptStep(MachineState.Running, 75, null),
        ],
    };

    /// <summary>
    /// Random draws are taken in initializer order, so reordering entries changes every later value
    /// for a fixed seed. EMERGENCY_STOP draws only in Alarm because of the &amp;&amp;
    /// short-circuit. The ranges are feed 800–1199, spindle 1200–3599, override 90–109 and tool
    /// 1–23, since Next excludes its upper bound.
    /// </summary>
    private static Dictionary<string, string> LiveMap(MachineState state, string program, int parts, Random rng) =>
        new()
        {
            ["AVAILABILITY"] = "AVAILABLE",
            ["EXECUTION"] = ExecutionFor(state),
            ["CONTROLLER_MODE"] = "AUTOMATIC",
            ["PROGRAM"] = program,
            ["PART_COUNT"] = parts.ToString(),
            ["EMERGENCY_STOP"] = state == MachineState.Alarm && rng.NextDouble() < 0.2 ? "TRIGGERED" : "ARMED",
            ["PATH_FEEDRATE"] = state == MachineState.Running ? (800 + rng.Next(0, 400)).ToString() : "0",
            ["ROTARY_VELOCITY"] = state == MachineState.Running ? (1200 + rng.Next(0, 2400)).ToString() : "0",
            ["PATH_FEEDRATE_OVERRIDE"] = (90 + rng.Next(0, 20)).ToString(),
            ["ROTARY_VELOCITY_OVERRIDE"] = "100",
            ["TOOL_NUMBER"] = rng.Next(1, 24).ToString(),
        };

    /// <summary>
    /// Idle and any other unlisted state map to "READY".
    /// </summary>
    private static string ExecutionFor(MachineState state) => state switch
    {
        MachineState.Running => "ACTIVE",
        MachineState.Hold => "FEED_HOLD",
        MachineState.Stopped => "STOPPED",
        MachineState.Alarm => "INTERRUPTED",
        _ => "READY",
    };
}

/*
 * Turns one machine reading into alert rows through the database. Each Evaluate call inserts every
 * alert whose condition holds at that moment, so an Alarm reading writes both ALARM and
 * MACHINE_DOWN, and a lasting state writes again on later calls; only the idle start times persist
 * between calls.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Engines;

public sealed class AlertEngine
{
    public TimeSpan ExcessiveIdleThreshold { get; set; } = TimeSpan.FromMinutes(15);
    private readonly MonitorDatabase _db;
    /// <summary>
    /// Keyed by machine id; it holds an entry only while the machine is Idle, Stopped or Hold, and
    /// those three share one timer. Losing the connection or moving to any other state removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<long, DateTimeOffset> _idleSince = new();

    public AlertEngine(MonitorDatabase db) => _db = db;

    public void Evaluate(MachineRecord machine, MachineState state, bool connected)
    {
        var ts = DateTimeOffset.UtcNow;
        var name = machine.Name;

        if (!connected || state == MachineState.Offline)
        {
            _db.InsertAlert(new AlertRecord { MachineId = machine.Id, TsUtc = ts, AlertType = "CONNECTION_LOST", Severity = "Critical", Message = $"{name}: connection lost / offline" });
            _idleSince.Remove(machine.Id);
            return;
        }

        if (state == MachineState.Alarm)
        {
            _db.InsertAlert(new AlertRecord { MachineId = machine.Id, TsUtc = ts, AlertType = "ALARM", Severity = "Critical", Message = $"{name}: machine in ALARM" });
        }

        if (state is MachineState.Idle or MachineState.Stopped or MachineState.Hold)
        {
            // The first idle reading only stamps the start time; the warning needs a later call at
            // least ExcessiveIdleThreshold after it, for example readings at 0 and 15 minutes with
            // the default.
            if (!_idleSince.ContainsKey(machine.Id))
                _idleSince[machine.Id] = ts;
            else if (ts - _idleSince[machine.Id] >= ExcessiveIdleThreshold)
            {
                _db.InsertAlert(new AlertRecord
                {
                    MachineId = machine.Id,
                    TsUtc = ts,
                    AlertType = "EXCESSIVE_IDLE",
                    Severity = "Warning",
                    Message = $"{name}: idle/stopped for {(ts - _idleSince[machine.Id]).TotalMinutes:0} minutes"
                });
            }
        }
        else
            _idleSince.Remove(machine.Id);

        if (state is MachineState.Unknown or MachineState.Alarm)
        {
            _db.InsertAlert(new AlertRecord
            {
                MachineId = machine.Id,
                TsUtc = ts,
                AlertType = "MACHINE_DOWN",
                Severity = "Critical",
                Message = $"{name}: production loss state {state}"
            });
        }
    }
}

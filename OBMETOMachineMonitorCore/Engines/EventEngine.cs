/*
 * Records state transitions per machine and keeps open downtime rows in step with them. Apply
 * compares the new state with the last one seen, writes a STATE_CHANGE event only when they
 * differ, and then closes or opens downtime depending on whether each side counts as production
 * loss.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Engines;

public sealed class EventEngine
{
    private readonly MonitorDatabase _db;
    private readonly Dictionary<long, MachineState> _last = new();

    public EventEngine(MonitorDatabase db) => _db = db;

    public MachineState Apply(long machineId, MachineState newState, string? program, string? detail = null)
    {
        _last.TryGetValue(machineId, out var previous);
        // With no cached value, the state stored on the machine row becomes the baseline, or
        // Unknown if there is no row, so the first reading is compared against a real prior state.
        if (!_last.ContainsKey(machineId))
            previous = _db.GetMachine(machineId)?.CurrentState ?? MachineState.Unknown;

        if (previous == newState)
        {
            _last[machineId] = newState;
            return newState;
        }

        var ts = DateTimeOffset.UtcNow;
        _db.InsertEvent(new MachineEventRecord
        {
            MachineId = machineId,
            TsUtc = ts,
            EventType = "STATE_CHANGE",
            FromState = previous.ToString(),
            ToState = newState.ToString(),
            Program = program,
            Detail = detail
        });

        if (StateMapper.IsProductionLoss(previous) && !StateMapper.IsProductionLoss(newState))
            _db.EndOpenDowntime(machineId, ts);

        // Entering loss, or moving from one loss state to another, closes any open downtime and
        // opens one under the new category, with the detail text, or else the state name, as its
        // reason.
        if (!StateMapper.IsProductionLoss(previous) && StateMapper.IsProductionLoss(newState))
        {
            _db.EndOpenDowntime(machineId, ts);
            _db.StartDowntime(machineId, ts, StateMapper.DowntimeCategory(newState), detail ?? newState.ToString());
        }
        else if (StateMapper.IsProductionLoss(previous) && StateMapper.IsProductionLoss(newState) && previous != newState)
        {
            _db.EndOpenDowntime(machineId, ts);
            _db.StartDowntime(machineId, ts, StateMapper.DowntimeCategory(newState), detail ?? newState.ToString());
        }

        _last[machineId] = newState;
        return newState;
    }
}

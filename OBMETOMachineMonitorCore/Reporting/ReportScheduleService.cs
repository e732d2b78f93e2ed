using System.Text.Json;
using OBMETO.MachineMonitor.Core.Data;

namespace OBMETO.MachineMonitor.Core.Reporting;

/// <summary>
/// Keeps the report schedules as one JSON list in the settings table, tells which are due and hands
/// a built report to the delivery delegate when delivery is possible.
/// </summary>
public sealed class ReportScheduleService
{
    public const string SettingKey = "reports.schedules";
    private readonly MonitorDatabase _db;
    private readonly Func<bool> _canDeliver;
    private readonly Func<ReportSchedule, ReportDocument, CancellationToken, Task> _deliver;
    // The window and the notifier both read, change and write the one list.
    private readonly object _gate = new();

    public ReportScheduleService(
        MonitorDatabase db,
        Func<bool> canDeliver,
        Func<ReportSchedule, ReportDocument, CancellationToken, Task> deliver)
    {
        _db = db;
        _canDeliver = canDeliver;
        _deliver = deliver;
    }

    private List<ReportSchedule> Load()
    {
        var raw = _db.GetSetting(SettingKey);
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ReportSchedule>>(raw) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Inserts a new schedule (Id 0 gets the next id) or replaces the one with the same id. A new
    /// schedule without a note is told whether e-mail delivery is set up.
    /// </summary>
    public ReportSchedule SaveSchedule(ReportSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        lock (_gate)
        {
            var list = Load();
            if (schedule.Id <= 0)
            {
                schedule.Id = list.Count == 0 ? 1 : list.Max(s => s.Id) + 1;
                if (string.IsNullOrWhiteSpace(schedule.DeliveryNote))
                    schedule.DeliveryNote = _canDeliver()
                        ? "Will be e-mailed when due."
                        : "E-mail not configured — the report will only be saved when due.";
            }
            list.RemoveAll(s => s.Id == schedule.Id);
            list.Add(schedule);
            Store(list);
            return schedule;
        }
    }

    /// <summary>
    /// Enabled schedules that never ran, or last ran before the start of the current local day
    /// (Daily), Monday-start week (Weekly) or month (Monthly) of <paramref name="now"/>.
    /// </summary>
    public IReadOnlyList<ReportSchedule> DueSchedules(DateTimeOffset now)
    {
        var today = new DateTimeOffset(now.Date, now.Offset);
        DateTimeOffset PeriodStart(ReportScheduleCadence cadence) => cadence switch
        {
            ReportScheduleCadence.Weekly => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            ReportScheduleCadence.Monthly => today.AddDays(1 - today.Day),
            _ => today,
        };
        return Load().Where(s => s.Enabled && (s.LastRunAt is null || s.LastRunAt < PeriodStart(s.Cadence))).ToList();
    }

    /// <summary>Stamps the schedule as run now; an unknown id is ignored.</summary>
    public void MarkRan(long id)
    {
        lock (_gate)
        {
            var list = Load();
            var schedule = list.FirstOrDefault(s => s.Id == id);
            if (schedule is null) return;
            schedule.LastRunAt = DateTimeOffset.Now;
            Store(list);
        }
    }

    /// <summary>
    /// Delivers only when delivery is possible; a failure comes back as (false, note) instead of
    /// an exception, so the caller still keeps the saved report.
    /// </summary>
    public async Task<(bool Ok, string? Note)> TryDeliverAsync(ReportSchedule schedule, ReportDocument doc, CancellationToken ct)
    {
        if (!_canDeliver())
            return (false, "E-mail not configured — report saved only.");
        try
        {
            await _deliver(schedule, doc, ct).ConfigureAwait(false);
            return (true, $"E-mailed {DateTimeOffset.Now:g}");
        }
        catch (Exception ex)
        {
            return (false, "E-mail failed: " + ex.Message);
        }
    }

    private void Store(List<ReportSchedule> list) =>
        _db.SetSetting(SettingKey, JsonSerializer.Serialize(list.OrderBy(s => s.Id)));
}

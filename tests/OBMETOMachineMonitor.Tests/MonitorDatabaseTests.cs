/*
 * Tests cover MonitorDatabase together with the engines that read and write it. The areas are demo
 * seeding and removal, cycle detection and its row cap, downtime from state changes, daily OEE,
 * order import and ERP export, view preferences, downtime windows and Pareto, and alarms and
 * alerts. xUnit makes a new instance for every test, so each test gets a fresh database file at
 * its own temp path. Dispose closes the database before deleting that file and the -wal and -shm
 * files beside it.
 */
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.UI;
using Xunit;

namespace OBMETO.MachineMonitor.Tests;

public sealed class MonitorDatabaseTests : IDisposable
{
    private readonly string _path = TestSupport.TempPath();
    private readonly MonitorDatabase _db;

    public MonitorDatabaseTests() => _db = new MonitorDatabase(_path);

    public void Dispose()
    {
        _db.Dispose();
        // File.Delete does not throw for a missing file, so suffixes that were never created are
        // harmless.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(_path + suffix);
    }

    /// <summary>
    /// Adds an enabled Running machine by default and returns its id. Tests use the id to tie
    /// events, downtime and parts to it.
    /// </summary>
    private long AddLive(string name, MachineState state = MachineState.Running, bool enabled = true) =>
        _db.AddMachine(new MachineRecord { Name = name, IpAddress = "127.0.0.1", CurrentState = state, Enabled = enabled });

    [Fact]
    public void DemoShopSeedsHistoryOnceAndStopRemovesOnlyDemoRows()
    {
        var live = AddLive("Live lathe");
        _db.InsertEvent(new MachineEventRecord { MachineId = live, TsUtc = DateTimeOffset.UtcNow, EventType = "STATE_CHANGE", FromState = "Idle", ToState = "Running" });

        // The first start adds four demo machines and the second adds none. The live machine is
        // kept, which gives five in all.
        Assert.Equal(4, DemoShopBootstrapper.StartDemoShop(_db, 10).Added);
        Assert.Equal(0, DemoShopBootstrapper.StartDemoShop(_db, 10).Added);
        var demo = _db.GetMachines().Where(m => m.IsDemo).ToList();
        Assert.Equal(4, demo.Count);
        Assert.Equal(5, _db.CountMachines());
        var now = DateTimeOffset.UtcNow;
        foreach (var m in demo)
        {
            Assert.NotEmpty(_db.GetEvents(m.Id, 100));
            Assert.NotEmpty(_db.GetDowntime(m.Id, now.AddHours(-7), now));
            Assert.NotEmpty(_db.GetMachineDataSeries(m.Id, now.AddHours(-7), now, 5000));
        }
        Assert.Equal("1", _db.GetSetting("demo.mode"));

        // Stop returns the number of demo machines removed. Afterwards only the live machine and
        // its single event remain.
        Assert.Equal(4, DemoShopBootstrapper.StopDemoShop(_db));
        Assert.Equal(live, Assert.Single(_db.GetMachines()).Id);
        Assert.Single(_db.GetEvents(live, 100));
        Assert.Empty(_db.GetEvents(demo[0].Id, 100));
        // A null machine id reads downtime for all machines. The list is empty because the live
        // machine never had downtime.
        Assert.Empty(_db.GetDowntime(null, now.AddHours(-7), now));
        // Per-machine demo settings keyed by machine id are removed with the machine.
        Assert.Null(_db.GetSetting($"demo.personality.{demo[0].Id}"));
        Assert.False(DemoShopBootstrapper.IsDemoMode(_db));
    }

    [Fact]
    public void DemoHistoryYieldsCyclesThroughCycleDetection()
    {
        DemoShopBootstrapper.StartDemoShop(_db, 10);
        var now = DateTimeOffset.UtcNow;
        var engine = new CycleDetectionEngine(_db);
        foreach (var m in _db.GetMachines())
        {
            var series = _db.GetMachineDataSeries(m.Id, now.AddHours(-7), now, 5000);
            // Snapshots come back in ascending time order.
            Assert.True(series.Zip(series.Skip(1)).All(p => p.First.ts <= p.Second.ts));
            // Demo data includes an ACTIVE row keyed by each machine's current program.
            Assert.Contains(series, r => r.dataType == "ACTIVE" && r.key == m.CurrentProgram);
            // A limit keeps the latest snapshots, still oldest first.
            Assert.Equal(series.TakeLast(10), _db.GetMachineDataSeries(m.Id, now.AddHours(-7), now, 10));

            // Seven hours covers the demo history. Each machine must yield more than five cycles.
            var detected = engine.RebuildCyclesForMachine(m.Id, now.AddHours(-7), now);
            Assert.True(detected > 5, $"{m.Name}: {detected} cycles");
            // A second rebuild replaces the window's cycles instead of adding to them.
            engine.RebuildCyclesForMachine(m.Id, now.AddHours(-7), now);
            var cycles = _db.GetCycles(m.Id, now.AddHours(-7), now);
            Assert.Equal(detected, cycles.Count);
            // Every rebuilt cycle lasts between 5 seconds and 4 hours.
            Assert.All(cycles, c => Assert.InRange(c.DurationSeconds, 5, 4 * 3600));
        }
        Assert.NotEmpty(new BenchmarkEngine(_db).BuildShop(_db.GetMachines(), now.AddHours(-7), now));

        // A rebuild past the 5000-row cap keeps the stored cycles older than the rows it read.
        var live = AddLive("Lathe");
        var t0 = now.AddDays(-2);
        void Parts(int from, int to)
        {
            for (var i = from; i < to; i++)
                _db.InsertMachineData(live, t0.AddSeconds(10 * i), new Dictionary<string, string> { ["PART_COUNT"] = i.ToString() });
        }
        // Writes 200 part-count rows 10 s apart, with counts 0 to 199. The first rebuild stores
        // cycles from them, and the earliest cycle ends at t0+10 s, when the count first rises.
        Parts(0, 200);
        engine.RebuildCyclesForMachine(live, t0, now);
        // This makes 5300 rows. The second rebuild reads only the latest 5000, i = 300 to 5299,
        // starting at t0+3000 s, so the cycle ending at t0+10 s must survive untouched.
        Parts(200, 5300);
        engine.RebuildCyclesForMachine(live, t0, now);
        Assert.Equal(t0.AddSeconds(10), _db.GetCycles(live, t0, now)[0].EndedAt);
    }

    [Fact]
    public void AlarmBetweenRunsOpensAndClosesOneDowntimeRow()
    {
        var id = AddLive("Mill");
        var before = DateTimeOffset.UtcNow.AddMinutes(-1);
        var events = new EventEngine(_db);
        // Entering Alarm opens a downtime row with no end time.
        events.Apply(id, MachineState.Alarm, "O1000");
        var open = Assert.Single(_db.GetDowntime(id, before, DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Null(open.EndedAt);

        // Returning to Running closes that same row rather than opening another. Events come back
        // newest first, so the Running change is first.
        events.Apply(id, MachineState.Running, "O1000");
        var row = Assert.Single(_db.GetDowntime(id, before, DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Equal("ALARM", row.Category);
        Assert.NotNull(row.EndedAt);
        Assert.NotNull(row.DurationSeconds);
        Assert.Equal(2, _db.GetEvents(id, 10).Count);
        Assert.Equal("Running", _db.GetEvents(id, 10)[0].ToState);
    }

    [Fact]
    public void OeeRecomputeSavesOneDayRowPerEnabledMachine()
    {
        var id = AddLive("Mill", MachineState.Idle);
        AddLive("Spare", enabled: false);
        var now = DateTimeOffset.UtcNow;
        // Local midnight today, expressed with the local UTC offset. x is a quarter of the time
        // since then.
        var midnight = new DateTimeOffset(DateTime.Now.Date, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now.Date));
        var x = (now - midnight) / 4;
        void Change(string from, string to, DateTimeOffset ts) =>
            _db.InsertEvent(new MachineEventRecord { MachineId = id, TsUtc = ts, EventType = "STATE_CHANGE", FromState = from, ToState = to });
        // With the machine starting Idle, the day splits into four x-long parts: idle, running,
        // alarm and running. For example, at 08:00, x is 2 h, so run is 4 h, idle 2 h and down 2
        // h.
        Change("Idle", "Running", now - 3 * x);
        Change("Running", "Alarm", now - 2 * x);
        Change("Alarm", "Running", now - x);

        var oee = new OeeEngine(_db);
        oee.RecomputeAllToday();
        // Recomputing twice must still leave one row, and the disabled machine gets no day row.
        oee.RecomputeAllToday();

        var row = Assert.Single(_db.GetOee("day"));
        Assert.Equal(id, row.MachineId);
        // The 5 s tolerance covers the time between capturing now and the recompute reading the
        // clock.
        var tolerance = 5.0;
        Assert.InRange(row.RunSeconds, 2 * x.TotalSeconds - tolerance, 2 * x.TotalSeconds + tolerance);
        Assert.InRange(row.IdleSeconds, x.TotalSeconds - tolerance, x.TotalSeconds + tolerance);
        Assert.InRange(row.DownSeconds, x.TotalSeconds - tolerance, x.TotalSeconds + tolerance);
        Assert.Empty(_db.GetOee("shift"));
    }

    [Fact]
    public void OrdersImportAssignBookAndExport()
    {
        var machine = AddLive("Lathe");
        // WO-2 has a non-numeric quantity and is skipped. WO-3 omits the optional columns and is
        // still imported, so the count is 2.
        var csv = "OrderNumber,PartNumber,TargetQty,IdealCycleSeconds,DueDate\r\n" +
                  "WO-1,P-100,10,45,2030-01-15 14:00\r\n" +
                  "WO-2,P-200,abc\r\n" +
                  "WO-3,P-300,20\r\n";
        Assert.Equal(2, _db.ImportOrdersFromCsv(csv));
        var orders = _db.GetProductionOrders(null);
        Assert.Equal(new[] { "WO-1", "WO-3" }, orders.Select(o => o.OrderNumber));
        Assert.Equal(45, orders[0].IdealCycleSeconds);
        Assert.NotNull(orders[0].DueAt);
        // Imported orders are not Active until assigned to a machine.
        Assert.Empty(_db.GetProductionOrders("Active"));

        _db.AssignOrderToMachine(orders[0].Id, machine);
        var active = Assert.Single(_db.GetProductionOrders("Active"));
        Assert.Equal(machine, active.AssignedMachineId);

        _db.AddGoodParts(machine, 4, active.Id, "Operator");
        // Parts booked without an order do not raise any order's GoodQty, so WO-1 stays at 4.
        _db.AddGoodParts(machine, 3, null, "Operator");
        Assert.Equal(4, _db.GetProductionOrders("Active")[0].GoodQty);
        Assert.Contains("WO-1,P-100,10,4,0,Queued", _db.ExportErpActualsCsv());
        Assert.Contains("WO-3,P-300,20,0,0,Queued", _db.ExportErpActualsCsv());
    }

    [Fact]
    public void ViewPreferencesRoundTripThroughSettings()
    {
        var prefs = ViewPreferences.CreateDefault();
        prefs.CardColumns = 5;
        prefs.Accent = AccentTheme.Steel;
        prefs.ShowOee = false;
        // Save writes the preferences under SettingKey in the database, so a new store instance
        // reads the same values back.
        new ViewPreferencesStore(_db, Path.GetTempPath()).Save(prefs);

        Assert.NotNull(_db.GetSetting(ViewPreferencesStore.SettingKey));
        var loaded = new ViewPreferencesStore(_db, Path.GetTempPath()).Load();
        Assert.Equal(5, loaded.CardColumns);
        Assert.Equal(AccentTheme.Steel, loaded.Accent);
        Assert.False(loaded.ShowOee);
    }

    [Fact]
    public void DowntimeWindowsAndParetoClipToTheRange()
    {
        var id = AddLive("Mill");
        // A fixed time with a -5 h offset keeps the window independent of the clock and local
        // zone.
        var t0 = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.FromHours(-5));
        _db.StartDowntime(id, t0.AddHours(-2), "IDLE", null);
        _db.EndOpenDowntime(id, t0.AddHours(-1));                  // wholly before the window
        _db.StartDowntime(id, t0.AddMinutes(-30), "ALARM", null);
        _db.EndOpenDowntime(id, t0.AddMinutes(30));                // 30 min inside
        _db.StartDowntime(id, t0.AddMinutes(50), "IDLE", null);   // still open: runs past the window end
        _db.EndOpenDowntime(id + 1, t0);                            // another machine: no-op

        // The window returns the ALARM row that overlaps it and the open IDLE row. The row that
        // ended before the window is excluded.
        var window = _db.GetDowntime(id, t0, t0.AddHours(1));
        Assert.Equal(2, window.Count);
        // Row fields are not clipped: the duration is the full hour from -30 to +30 minutes, and
        // the start stays before the window.
        Assert.Equal(3600, window[0].DurationSeconds);
        Assert.Equal(t0.AddMinutes(-30), window[0].StartedAt);
        Assert.Null(window[1].EndedAt);

        var pareto = _db.DowntimePareto(t0, t0.AddHours(1), id);
        // Pareto clips to the window. ALARM counts 30 min inside, 1800 s. The open IDLE row counts
        // from +50 min to the window end, 10 min or 600 s.
        Assert.Equal(new[] { ("ALARM", 1800.0), ("IDLE", 600.0) }, pareto);
        Assert.Empty(_db.DowntimePareto(t0, t0.AddHours(1), id + 1));
    }

    [Fact]
    public void AlarmUpsertKeepsOneActiveRowAndAlertsFilterAcknowledged()
    {
        var id = AddLive("Mill");
        _db.UpsertAlarm(id, "Fault", "SYSTEM", "Spindle", true);
        // The same active alarm code updates the existing row's message instead of adding a second
        // active row.
        _db.UpsertAlarm(id, "Fault", "SYSTEM", "Spindle load", true);
        Assert.Equal("Spindle load", Assert.Single(_db.GetAlarms(id, activeOnly: true)).Message);
        // An inactive Normal upsert closes the alarm, which stays in the full list with an end
        // time.
        _db.UpsertAlarm(id, "Normal", null, null, false);
        Assert.Empty(_db.GetAlarms(id, activeOnly: true));
        Assert.NotNull(Assert.Single(_db.GetAlarms(id)).EndedAt);

        var now = DateTimeOffset.UtcNow;
        _db.InsertAlert(new AlertRecord { MachineId = id, TsUtc = now.AddMinutes(-2), AlertType = "ALARM", Message = "old" });
        _db.InsertAlert(new AlertRecord { MachineId = id, TsUtc = now, AlertType = "ALARM", Message = "acked", AcknowledgedAt = now });
        // Alerts come newest first. The active-only filter drops the acknowledged one.
        Assert.Equal(new[] { "acked", "old" }, _db.GetAlerts(10).Select(a => a.Message));
        Assert.Equal("old", Assert.Single(_db.GetAlerts(10, activeOnly: true)).Message);
    }
}

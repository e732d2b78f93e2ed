/*
 * Tests build PeriodAnalyticsService snapshots for date ranges. They cover demo-shop results,
 * empty data, comparison with the previous equivalent period, shift filtering and recurring alarm
 * stops. The constructor passes one OeeEngine to both the service and its AnalyticsOrchestrator.
 * Each test has its own database file, deleted with its -wal and -shm files in Dispose after the
 * database is closed.
 */
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using Xunit;

namespace OBMETO.MachineMonitor.Tests;

public sealed class PeriodAnalyticsTests : IDisposable
{
    private readonly string _path = TestSupport.TempPath();
    private readonly MonitorDatabase _db;
    private readonly PeriodAnalyticsService _service;

    public PeriodAnalyticsTests()
    {
        _db = new MonitorDatabase(_path);
        var oee = new OeeEngine(_db);
        _service = new PeriodAnalyticsService(_db, oee, new AnalyticsOrchestrator(_db, oee));
    }

    public void Dispose()
    {
        _db.Dispose();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(_path + suffix);
    }

    /// <summary>The demo history covers the last six hours, so this range holds all of it at any time of day.</summary>
    internal static AnalyticsDateRange LastHours(double hours, DateTimeOffset? end = null)
    {
        var to = end ?? DateTimeOffset.Now;
        // A Custom preset takes the explicit bounds, ending at the given time or now.
        return DateRangeEngine.Resolve(DateRangePreset.Custom, customFrom: to.AddHours(-hours), customTo: to);
    }

    [Fact]
    public void DemoShopGivesMachineRowsParetoAndOpportunities()
    {
        DemoShopBootstrapper.StartDemoShop(_db, 10);
        // Eight hours covers the six-hour demo history regardless of when the test runs.
        var snap = _service.Build(LastHours(8));

        Assert.Equal("DEMO", snap.Mode);
        Assert.True(snap.HasEnoughData);
        Assert.Equal(4, snap.Machines.Count);
        Assert.All(snap.Machines, r => Assert.InRange(r.UtilizationPercent, 0, 100));
        Assert.InRange(snap.ShopUtilizationPercent, 1, 100);
        // OEE factors are fractions; utilization is a percent of the same run time.
        Assert.InRange(snap.ShopAvailability!.Value, 0.01, 1);
        // Precision 1 compares the two values to one decimal place.
        Assert.Equal(snap.ShopUtilizationPercent, snap.ShopAvailability.Value * 100, 1);
        Assert.True(snap.CycleCount > 0);
        // Demo parts come about one ideal cycle apart, so no benchmark beats the ideal by much.
        Assert.All(snap.Benchmarks, b => Assert.True(b.BestSeconds >= 0.8 * _db.GetMachine(b.MachineId)!.IdealCycleSeconds));
        Assert.NotEmpty(snap.DowntimePareto);
        Assert.NotEmpty(snap.Opportunities);
        // TopOpportunity is the same instance as the first opportunity, not a copy.
        Assert.Same(snap.Opportunities[0], snap.TopOpportunity);

        var one = snap.Machines[2].MachineId;
        // Filtering by machine id leaves only that machine's row.
        var single = _service.Build(LastHours(8), machineId: one);
        Assert.Equal(one, Assert.Single(single.Machines).MachineId);
    }

    [Fact]
    public void NoMachinesOrNoHistoryGiveNotEnoughData()
    {
        // With no machines, the snapshot reports zero machines and gives a non-empty reason.
        var range = DateRangeEngine.Resolve(DateRangePreset.Today);
        var empty = _service.Build(range);
        Assert.False(empty.HasEnoughData);
        Assert.Equal(0, empty.MachineCount);
        Assert.NotEmpty(empty.InsufficientReason);

        var id = _db.AddMachine(new MachineRecord { Name = "New lathe", IpAddress = "127.0.0.1" });
        // A machine without events still gets a row. Mode is LIVE SHOP because no demo is running.
        var fresh = _service.Build(range, machineId: id);
        Assert.False(fresh.HasEnoughData);
        Assert.Equal("LIVE SHOP", fresh.Mode);
        Assert.Equal(id, Assert.Single(fresh.Machines).MachineId);
        Assert.Equal("Missing machine event data for the selected period.", fresh.InsufficientReason);
    }

    [Fact]
    public void DeltasCompareWithThePreviousEquivalentPeriod()
    {
        DemoShopBootstrapper.StartDemoShop(_db, 10);
        var range = LastHours(3);
        var snap = _service.Build(range);
        // The previous period is built without its own comparison, which is why its OeeDelta is
        // null.
        var previous = _service.Build(DateRangeEngine.PreviousEquivalent(range), includePrevious: false);

        // The previous equivalent range ends exactly where the current range begins.
        Assert.Equal(range.From, snap.PreviousRange!.To);
        Assert.True(snap.OeeDelta!.IsAvailable);
        Assert.Equal(previous.ShopOee, snap.OeeDelta.Previous);
        Assert.Equal(previous.DowntimeMinutes, snap.DowntimeDelta!.Previous);
        Assert.NotEmpty(snap.WhatChanged);
        Assert.Null(previous.OeeDelta);
    }

    [Fact]
    public void ShiftNameNarrowsToThatShiftsHoursOnEachDay()
    {
        DemoShopBootstrapper.StartDemoShop(_db, 10);
        var day = Assert.Single(_db.GetShifts());
        var hours = (day.EndLocal - day.StartLocal).TotalHours;
        var midnight = new DateTimeOffset(DateTime.Today);
        // The range runs from local midnight three days ago to local midnight yesterday, two whole
        // days. It ends before the demo history begins.
        var range = DateRangeEngine.Resolve(DateRangePreset.Custom, customFrom: midnight.AddDays(-3), customTo: midnight.AddDays(-1));

        var snap = _service.Build(range, shiftName: day.Name, includePrevious: false);

        // The four demo machines times two days times the shift length. For example, an 8-hour
        // shift gives 64 hours.
        Assert.Equal(4 * 2 * hours, snap.Capacity!.AvailableHours, 6);
        // Each machine's run, idle and down minutes add up to two shifts' minutes, even with no
        // events in range.
        Assert.All(snap.Machines, r => Assert.Equal(2 * hours * 60, r.RunMinutes + r.IdleMinutes + r.DownMinutes, 6));
        // There is not enough data because the range ends before the demo history begins.
        Assert.False(snap.HasEnoughData);

        // The shift's OEE averages only the machines that report one.
        var withOee = _db.AddMachine(new MachineRecord { Name = "Lathe", IpAddress = "127.0.0.1", IdealCycleSeconds = 60, PartCount = "100" });
        var withoutOee = _db.AddMachine(new MachineRecord { Name = "Saw", IpAddress = "127.0.0.1" });
        foreach (var id in new[] { withOee, withoutOee })
            _db.InsertEvent(new MachineEventRecord { MachineId = id, TsUtc = midnight.AddDays(-3), EventType = "STATE_CHANGE", FromState = "Idle", ToState = "Running" });
        var shifts = new ShiftComparisonEngine(_db, new OeeEngine(_db));
        // Both machines run from three days ago. The comparison is for the day two days back.
        var one = shifts.Compare(new[] { _db.GetMachine(withOee)! }, DateTime.Today.AddDays(-2)).Single().AverageOee;
        Assert.NotNull(one);
        // Adding the machine without an ideal cycle leaves the average unchanged, so it is left
        // out rather than counted as zero.
        Assert.Equal(one, shifts.Compare(new[] { _db.GetMachine(withOee)!, _db.GetMachine(withoutOee)! }, DateTime.Today.AddDays(-2)).Single().AverageOee);
    }

    [Fact]
    public void RepeatedAlarmStopsSurfaceAsARecurringPattern()
    {
        var id = _db.AddMachine(new MachineRecord { Name = "Live mill", IpAddress = "127.0.0.1", LastSeenAt = DateTimeOffset.UtcNow });
        var start = DateTimeOffset.UtcNow.AddHours(-5);
        // Four 10-minute ALARM stops an hour apart, starting 5 h ago, total 40 minutes inside the
        // six-hour range.
        for (var i = 0; i < 4; i++)
        {
            _db.StartDowntime(id, start.AddMinutes(60 * i), "ALARM", "Spindle load");
            _db.EndOpenDowntime(id, start.AddMinutes(60 * i + 10));
        }
        _db.UpsertAlarm(id, "Fault", "SYSTEM", "Spindle load", true);
        // The pause gives the cleared alarm an end time after its start.
        Thread.Sleep(50);
        _db.UpsertAlarm(id, "Normal", null, null, false);

        var snap = _service.Build(LastHours(6));

        // The frequency equals the four stops recorded.
        Assert.Contains(snap.Waste, w => w.Kind == "REPEATED_ALARMS" && w.Frequency == 4);
        Assert.Contains(snap.RecurringDowntimePatterns, p => p.StartsWith("Live mill:"));
        Assert.Equal(40, snap.DowntimePareto.Single(p => p.Reason == "ALARM").Minutes, 6);
        // A cleared alarm still counts toward the period's alarm minutes.
        Assert.True(snap.Machines.Single().AlarmMinutes > 0);
    }
}

/*
 * Integration tests for machine data collection. One test polls a live machine served by a Python
 * MTConnect stub on a free loopback port. Others check that the collector host and the shop
 * service refuse to work without a license, and that the demo simulator moves machines on. Each
 * test gets its own temporary database file, opened in the constructor and deleted in Dispose.
 */
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Tests;

public sealed class CollectorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh database path.
    /// </summary>
    private readonly string _dbPath = TestSupport.TempPath();
    private readonly MonitorDatabase _db;

    public CollectorTests() => _db = new MonitorDatabase(_dbPath);

    public void Dispose()
    {
        _db.Dispose();
        // An IOException on delete is ignored, so a file that is still held open does not fail the
        // test.
        try { File.Delete(_dbPath); } catch (IOException) { }
    }

    private long AddLiveMachine(int port) => _db.AddMachine(new MachineRecord
    {
        Name = "Loopback VMC", IpAddress = "127.0.0.1", Port = port, EndpointUrl = $"http://127.0.0.1:{port}",
        Enabled = true, CreatedAt = DateTimeOffset.UtcNow,
    });

    [Fact]
    public async Task Live_machine_gets_state_program_and_parts_then_goes_offline_when_the_agent_stops()
    {
        var port = TestSupport.FreePort();
        var agent = TestSupport.StartPython(port, "stubs/mtconnect_agent.py", port.ToString());
        var id = AddLiveMachine(port);
        var changed = 0;
        var poller = new LiveMachinePoller(_db, new EventEngine(_db), new AlertEngine(_db), () => changed++);
        // Starts a minute back, so the data-series query below surely covers rows written by the
        // poll.
        var from = DateTimeOffset.UtcNow.AddMinutes(-1);
        using var client = new MtConnectClient(TimeSpan.FromSeconds(4));
        // Reads PART_COUNT straight from the agent's current document, so the poll can be checked
        // between the readings taken just before and just after it.
        async Task<int> AgentParts() => int.Parse(ObservationNormalizer.ToTypeMap(
            (await client.CurrentAsync($"http://127.0.0.1:{port}", CancellationToken.None)).Observations)["PART_COUNT"]);
        int partsBefore, partsAfter;
        try
        {
            partsBefore = await AgentParts();
            await poller.PollOnceAsync(CancellationToken.None);
            partsAfter = await AgentParts();
        }
        finally { TestSupport.Stop(agent); }

        // The agent cycles ACTIVE/READY and counts parts as time passes, so the poll is checked
        // against what the agent served around it rather than against fixed figures.
        var m = _db.GetMachine(id)!;
        Assert.Contains(m.CurrentState, new[] { MachineState.Running, MachineState.Idle });
        Assert.Equal(m.CurrentState == MachineState.Running ? "ACTIVE" : "READY", m.Execution);
        Assert.Equal("O1001-STUB", m.CurrentProgram);
        // The poll happened between the two agent readings, so the stored count must lie between
        // them.
        Assert.InRange(int.Parse(m.PartCount!), partsBefore, partsAfter);
        Assert.Equal("AUTOMATIC", m.Mode);
        Assert.NotNull(m.LastSeenAt);
        var change = Assert.Single(_db.GetEvents(id, 10));
        // A newly added machine starts as Unknown, so the first poll records exactly one change
        // from Unknown to the polled state.
        Assert.Equal(("STATE_CHANGE", "Unknown", m.CurrentState.ToString()), (change.EventType, change.FromState, change.ToState));
        Assert.NotEmpty(_db.GetMachineDataSeries(id, from, DateTimeOffset.UtcNow.AddMinutes(1), 100));
        // After the agent stops, the first field drops to 0 while the second stays 1.
        Assert.Equal((1, 1), poller.LastPass);

        // The agent is stopped by now, so this poll fails to connect.
        await poller.PollOnceAsync(CancellationToken.None);

        m = _db.GetMachine(id)!;
        Assert.Equal(MachineState.Offline, m.CurrentState);
        Assert.Contains("No connection", m.LastError);
        // The program from the last good poll is kept while the machine is offline.
        Assert.Equal("O1001-STUB", m.CurrentProgram);
        Assert.Contains(_db.GetAlerts(10), a => a.MachineId == id && a.AlertType == "CONNECTION_LOST");
        Assert.Equal((0, 1), poller.LastPass);
        // One change callback per poll: Unknown to the live state, then to Offline.
        Assert.Equal(2, changed);
    }

    [Fact]
    public async Task Unlicensed_collector_does_not_start_and_collects_nothing()
    {
        var id = AddLiveMachine(TestSupport.FreePort());
        // Uses a fresh temporary license location, which the test expects to hold no valid
        // license.
        using var collector = new CollectorHost(_db, new LicenseService(TestSupport.TempPath("")));

        collector.Start();
        // Gives any collection that had wrongly started half a second to write state, events or
        // alerts.
        await Task.Delay(500);

        Assert.False(collector.IsRunning);
        Assert.Contains("license", collector.Status);
        Assert.Equal(MachineState.Unknown, _db.GetMachine(id)!.CurrentState);
        Assert.Empty(_db.GetEvents(id, 10));
        Assert.Empty(_db.GetAlerts(10));
    }

    [Fact]
    public async Task Demo_machines_move_on_through_the_simulator()
    {
        DemoShopBootstrapper.StartDemoShop(_db, 4);
        var machines = _db.GetMachines();
        var first = machines[0];
        // From Offline every demo personality moves on at the first tick, so a state change is sure.
        _db.UpdateMachineLive(first.Id, MachineState.Offline, first.CurrentProgram, first.PartCount, null, null, null, null, DateTimeOffset.UtcNow);
        var start = DateTimeOffset.UtcNow;
        var changed = 0;
        using var cts = new CancellationTokenSource();
        // The callback may run on another thread, so the counter is raised with Interlocked and
        // read with Volatile.
        new DemoSimulator(_db, new EventEngine(_db), new AlertEngine(_db), () => Interlocked.Increment(ref changed)).Start(cts.Token);

        var until = DateTime.UtcNow.AddSeconds(20);
        // Waits until there are at least as many change callbacks as machines, or 20 seconds have
        // passed.
        while (Volatile.Read(ref changed) < machines.Count && DateTime.UtcNow < until)
            await Task.Delay(50);
        cts.Cancel();
        // Lets the simulator notice the cancellation before the assertions read the database.
        await Task.Delay(200);

        // Counts callbacks in total, not distinct machines; the per-machine check is the
        // data-series loop below.
        Assert.True(changed >= machines.Count);
        Assert.Contains(_db.GetEvents(first.Id, 5), e => e.TsUtc >= start && e.FromState == "Offline");
        Assert.NotEqual(MachineState.Offline, _db.GetMachine(first.Id)!.CurrentState);
        foreach (var m in machines)
            Assert.NotEmpty(_db.GetMachineDataSeries(m.Id, start, DateTimeOffset.UtcNow.AddMinutes(1), 10));
    }

    [Fact]
    public async Task Unlicensed_shop_refuses_demo_start_and_adding_a_machine()
    {
        // Opens a shop on a fresh database, with a fresh temporary license location.
        using var shop = new OBMETO.MachineMonitor.Core.Services.ShopService(TestSupport.TempPath(), TestSupport.TempPath(""));
        Assert.Equal((false, "License required to start demo shop.", 0), shop.StartDemoShop());
        var (ok, message, machine) = await shop.TestAndAddAsync("VMC", "127.0.0.1", TestSupport.FreePort());
        Assert.Equal((false, "License required.", null), (ok, message, machine));
        Assert.Equal(0, shop.Db.CountMachines());
        // With no machines added, the mode label is "EMPTY".
        Assert.Equal("EMPTY", shop.ShopModeLabel);
    }
}

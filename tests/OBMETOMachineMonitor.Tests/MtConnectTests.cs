/*
 * These tests run diagnostics and subnet discovery against an MTConnect agent script. The fixture
 * starts it once per test class on a free loopback port and stops it when the class finishes.
 * Every test reads the same port through IClassFixture, so they share one agent process. The tests
 * check the report from a working agent, the difference between a closed port and a reachable
 * server at a non-MTConnect path, and a scan restricted to that port.
 */
using System.Diagnostics;
using System.Net;
using OBMETO.MachineMonitor.Core.Discovery;
using OBMETO.MachineMonitor.Core.MtConnect;
using Xunit;

namespace OBMETO.MachineMonitor.Tests;

/// <summary>The MTConnect agent stand-in, started once on a free 127.0.0.1 port for the class.</summary>
public sealed class MtConnectAgentFixture : IDisposable
{
    /// <summary>
    /// The port is chosen before the process starts and passed to the script as its listening port.
    /// </summary>
    public int Port { get; } = TestSupport.FreePort();
    private readonly Process _agent;

    public MtConnectAgentFixture() => _agent = TestSupport.StartPython(Port, "stubs/mtconnect_agent.py", Port.ToString());

    public void Dispose() => TestSupport.Stop(_agent);
}

public class MtConnectTests : IClassFixture<MtConnectAgentFixture>
{
    private readonly int _port;

    public MtConnectTests(MtConnectAgentFixture agent) => _port = agent.Port;

    [Fact]
    public async Task Diagnose_reads_probe_and_current_from_the_agent()
    {
        var report = await MtConnectDiagnostics.DiagnoseAsync("127.0.0.1", _port);

        Assert.True(report.ProbeOk);
        Assert.True(report.CurrentOk);
        Assert.Equal("MTConnect Connection Ready", report.Headline);
        Assert.Equal("STUB-VMC-1", report.DeviceName);
        // Both counts depend on the agent script's device definition, so editing the script
        // changes them.
        Assert.Equal(7, report.DataItemCount);
        Assert.Equal(7, report.ObservationCount);
        Assert.Contains("Part count: AVAILABLE", report.CapabilityNotes);
    }

    [Fact]
    public async Task Diagnose_tells_a_closed_port_from_an_http_server_that_is_not_mtconnect()
    {
        // A fresh free port has no listener, so even the connection fails.
        var closed = await MtConnectDiagnostics.DiagnoseAsync("127.0.0.1", TestSupport.FreePort());
        Assert.False(closed.HostReachable);
        Assert.Equal("Host not reachable on that IP/port.", closed.Summary);

        // The same agent with a wrong path connects but fails the probe, and the 404 status is
        // kept in Error.
        var notMtConnect = await MtConnectDiagnostics.DiagnoseAsync("127.0.0.1", _port, "/not-an-agent");
        Assert.True(notMtConnect.HostReachable);
        Assert.False(notMtConnect.ProbeOk);
        Assert.Equal("Host reachable but MTConnect endpoint not found.", notMtConnect.Summary);
        Assert.Contains("404", notMtConnect.Error);
    }

    [Fact]
    public async Task Scan_on_a_loopback_interface_finds_the_agent()
    {
        var loopback = new LocalNetworkInterface
        {
            Name = "lo", Description = "loopback", Address = IPAddress.Loopback,
            SubnetMask = IPAddress.Parse("255.255.255.0"), CidrDisplay = "127.0.0.1/24",
        };

        // A single port and maxHosts 1 keep the scan to one host on the agent's port.
        var found = await new NetworkDiscoveryService().ScanSubnetAsync(loopback, ports: new[] { _port }, maxHosts: 1);

        var hit = Assert.Single(found);
        Assert.Equal($"http://127.0.0.1:{_port}", hit.EndpointUrl);
        Assert.True(hit.IsMtConnect);
        Assert.Equal("stub-vmc-0001", hit.Uuid);
    }
}

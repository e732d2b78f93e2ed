using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Discovery;

/// <summary>
/// Locate MTConnect devices on the local network WITHOUT privileged ports.
///
/// Default scan targets common MTConnect ports (5000/5001/80/8080/5609/7878) on every
/// host in the selected subnet, 254 hosts by default, with a 350 ms TCP connect
/// timeout and 32-way parallelism. For each open port we then issue an
/// MTConnect `/probe` request to confirm the endpoint actually serves MTConnect.
/// </summary>
public sealed class NetworkDiscoveryService
{
    public static readonly int[] DefaultPorts = { 5000, 5001, 80, 8080, 5609, 7878 };

    /// <summary>List the up, IPv4, non-loopback NICs with their IP + subnet mask.</summary>
    public IReadOnlyList<LocalNetworkInterface> ListLocalInterfaces()
    {
        var list = new List<LocalNetworkInterface>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            // Tunnel adapters are excluded along with loopback, since their addresses are not an
            // on-link subnet to sweep.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(addr.Address)) continue;
                // Without a reported mask a /24 is assumed, which also bounds the later host
                // enumeration.
                var mask = addr.IPv4Mask ?? IPAddress.Parse("255.255.255.0");
                var cidr = CountPrefix(mask);
                list.Add(new LocalNetworkInterface
                {
                    Name = nic.Name,
                    Description = nic.Description,
                    Address = addr.Address,
                    SubnetMask = mask,
                    CidrDisplay = $"{addr.Address}/{cidr}",
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Scan a subnet for hosts listening on the supplied MTConnect ports, then probe each
    /// open endpoint with /probe. <paramref name="maxHosts"/> bounds the work for /16 NICs.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredEndpoint>> ScanSubnetAsync(
        LocalNetworkInterface iface,
        IEnumerable<int>? ports = null,
        int maxHosts = 254,
        int maxConcurrency = 32,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Duplicate ports are dropped so each host/port pair is dialled once. A null list falls
        // back to DefaultPorts.
        var portList = (ports ?? DefaultPorts).Distinct().ToArray();
        // EnumerateHosts already caps at 1024 addresses; maxHosts trims further, so the default
        // scans at most 254 hosts.
        var hosts = EnumerateHosts(iface.Address, iface.SubnetMask).Take(maxHosts).ToList();

        progress?.Report($"Scanning {hosts.Count} hosts × {portList.Length} ports on {iface.CidrDisplay} (read-only)…");

        // 1) TCP-probe the host/port grid in parallel (bound concurrency).
        var openPorts = new ConcurrentBag<(string Ip, int Port)>();
        using var gate = new SemaphoreSlim(maxConcurrency);
        var tasks = new List<Task>();
        foreach (var host in hosts)
        foreach (var port in portList)
        {
            tasks.Add(Task.Run(async () =>
            {
                // Waiting inside the task bounds open sockets to maxConcurrency, although one task
                // is still created per host/port pair (254 × 6 = 1524 by default).
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    if (await IsTcpOpenAsync(host, port, TimeSpan.FromMilliseconds(350), ct).ConfigureAwait(false))
                        openPorts.Add((host.ToString(), port));
                }
                finally { gate.Release(); }
            }, ct));
        }
        // A cancelled token faults the waits and pending tasks, so cancellation surfaces here as
        // an exception rather than a partial result.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        progress?.Report($"Open ports: {openPorts.Count}. Probing for MTConnect…");

        // 2) MTConnect /probe each open endpoint.
        var results = new ConcurrentBag<DiscoveredEndpoint>();
        using var client = new MtConnectClient(TimeSpan.FromSeconds(4));
        // The probe phase runs every open endpoint at once with no semaphore; only the shared
        // client's 4 s timeout limits each request.
        await Task.WhenAll(openPorts.Select(async endpoint =>
        {
            ct.ThrowIfCancellationRequested();
            var url = $"http://{endpoint.Ip}:{endpoint.Port}";
            try
            {
                var probe = await client.ProbeAsync(url, ct).ConfigureAwait(false);
                // A probe that fails or lists no devices produces no result row at all, unlike a
                // thrown exception, which is kept as an "Error" row.
                if (!probe.Success || probe.Devices.Count == 0)
                {
                    // Open HTTP port but it isn't MTConnect (or the agent's /probe is restricted) — skip quietly.
                    return;
                }
                // Only the first device is reported, even when an agent serves several.
                var first = probe.Devices[0];
                results.Add(new DiscoveredEndpoint
                {
                    IpAddress = endpoint.Ip,
                    Port = endpoint.Port,
                    EndpointUrl = url,
                    IsMtConnect = true,
                    Status = "Found",
                    DeviceName = first.Name,
                    Manufacturer = first.Manufacturer,
                    Uuid = first.Uuid,
                    DataItemCount = first.DataItems.Count,
                });
            }
            catch (Exception ex)
            {
                results.Add(new DiscoveredEndpoint
                {
                    IpAddress = endpoint.Ip,
                    Port = endpoint.Port,
                    EndpointUrl = url,
                    IsMtConnect = false,
                    Status = "Error",
                    Error = ex.Message,
                });
            }
        })).ConfigureAwait(false);

        return results.OrderBy(r => r.IpAddress, StringComparer.Ordinal).ThenBy(r => r.Port).ToList();
    }

    /// <summary>
    /// Probe a single endpoint (used when the operator has typed an IP/URL manually
    /// and just wants to confirm it before adding).
    /// </summary>
    public async Task<DiscoveredEndpoint> TestEndpointAsync(string hostOrUrl, int? port = null, CancellationToken ct = default)
    {
        string url;
        // Input containing a scheme is used as typed apart from trimming; otherwise it becomes
        // http with port 5000 unless a port is given.
        if (hostOrUrl.Contains("://", StringComparison.Ordinal))
            url = hostOrUrl.Trim().TrimEnd('/');
        else
            url = $"http://{hostOrUrl.Trim()}:{port ?? 5000}";
        // This throws UriFormatException for malformed input before any network call is made.
        var uri = new Uri(url);
        using var client = new MtConnectClient(TimeSpan.FromSeconds(8));
        var probe = await client.ProbeAsync(url, ct).ConfigureAwait(false);
        var first = probe.Devices.FirstOrDefault();
        return new DiscoveredEndpoint
        {
            IpAddress = uri.Host,
            Port = uri.Port,
            EndpointUrl = url,
            IsMtConnect = probe.Success && probe.Devices.Count > 0,
            Status = probe.Success && probe.Devices.Count > 0 ? "Found" : "Not MTConnect",
            DeviceName = first?.Name,
            Manufacturer = first?.Manufacturer,
            Uuid = first?.Uuid,
            DataItemCount = first?.DataItems.Count ?? 0,
            Error = probe.Error,
        };
    }

    private static async Task<bool> IsTcpOpenAsync(IPAddress host, int port, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Disposing the socket on cancellation aborts a connect that is still pending; the
            // inner catch ignores a dispose racing the normal one.
            using var reg = ct.Register(() => { try { socket.Dispose(); } catch { } });
            var connectTask = socket.ConnectAsync(host, port);
            // The delay also observes the token, so cancellation ends the wait as soon as either
            // task finishes.
            var deadline = Task.Delay(timeout, ct);
            var first = await Task.WhenAny(connectTask, deadline).ConfigureAwait(false);
            // The abandoned connect keeps running until the using block disposes the socket.
            if (first != connectTask) return false; // timed out
            // Awaiting rethrows a refused or unreachable connect, which the outer catch maps to
            // false.
            await connectTask.ConfigureAwait(false);
            return socket.Connected;
        }
        catch { return false; }
    }

    private static IEnumerable<IPAddress> EnumerateHosts(IPAddress address, IPAddress mask)
    {
        var ip = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        var network = new byte[4];
        var broadcast = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            network[i] = (byte)(ip[i] & m[i]);
            broadcast[i] = (byte)(network[i] | (byte)~m[i]);
        }
        // For a /32 mask, broadcast equals network, so end is start − 2 and the check below yields
        // nothing.
        var start = ToUint(network) + 1;       // skip the .0 network address
        var end = ToUint(broadcast) - 1;       // skip the broadcast
        // A /31 or /32 mask leaves no host range.
        if (end < start) yield break;
        // Cap per-call range so an over-broad mask (say /8) doesn't enumerate millions of hosts.
        if (end - start > 1024) end = start + 1023;
        for (uint v = start; v <= end; v++)
        {
            yield return FromUint(v);
        }
    }

    private static uint ToUint(byte[] b) => ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    private static IPAddress FromUint(uint v)
    {
        Span<byte> bytes = stackalloc byte[4];
        bytes[0] = (byte)(v >> 24); bytes[1] = (byte)(v >> 16); bytes[2] = (byte)(v >> 8); bytes[3] = (byte)v;
        return new IPAddress(bytes);
    }

    private static int CountPrefix(IPAddress mask)
    {
        int n = 0;
        foreach (var b in mask.GetAddressBytes())
        {
            for (int i = 7; i >= 0; i--)
            {
                if (((b >> i) & 1) == 1) n++; else return n;
            }
        }
        return n;
    }
}

/// <summary>One IPv4 NIC on the local machine with its on-link subnet.</summary>
public sealed class LocalNetworkInterface
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required IPAddress Address { get; init; }
    public required IPAddress SubnetMask { get; init; }
    public required string CidrDisplay { get; init; }
}

/// <summary>One scan hit. <see cref="IsMtConnect"/> is true when /probe succeeded.</summary>
public sealed class DiscoveredEndpoint
{
    public required string IpAddress { get; init; }
    public required int Port { get; init; }
    public required string EndpointUrl { get; init; }
    public bool IsMtConnect { get; init; }
    public string Status { get; init; } = "Found";
    public string? DeviceName { get; init; }
    public string? Manufacturer { get; init; }
    public string? Uuid { get; init; }
    public int DataItemCount { get; init; }
    public string? Error { get; init; }
}

namespace OBMETO.MachineMonitor.Core.Connectors;

/// <summary>
/// Universal machine connector abstraction. Each protocol ships its own implementation;
/// OBMETO's core code never depends on a specific protocol.
/// </summary>
public interface IMachineConnector
{
    /// <summary>Friendly protocol name, e.g. "MTConnect", "FANUC FOCAS", "Siemens OPC-UA".</summary>
    string ProtocolName { get; }

    /// <summary>Probe an endpoint/device — return basic identity + version.</summary>
    Task<ConnectorProbeResult> ProbeAsync(string endpoint, CancellationToken ct = default);

    /// <summary>Read the current machine state.</summary>
    Task<ConnectorSnapshot> ReadCurrentAsync(string endpoint, CancellationToken ct = default);
}

namespace OBMETO.MachineMonitor.Core.Connectors;

/// <summary>What IMachineConnector.ProbeAsync returns; no caller reads a member.</summary>
public sealed class ConnectorProbeResult
{
}

/// <summary>What IMachineConnector.ReadCurrentAsync returns; no caller reads a member.</summary>
public sealed class ConnectorSnapshot
{
}

/*
 * Holds the init-only results of checking one MTConnect endpoint: whether the host and the probe
 * and current requests succeeded, text for display, agent and device identity, counts and
 * freshness of the data, and any error.
 */
namespace OBMETO.MachineMonitor.Core.MtConnect;

/// <summary>
/// What MtConnectDiagnostics.DiagnoseAsync found at an endpoint, shown on the Connect tab and read
/// before a machine is added.
/// </summary>
public sealed class MtConnectDiagnosticReport
{
    public required string EndpointUrl { get; init; }
    public string? Host { get; init; }
    /// <summary>
    /// Port is a plain int, so it reads 0 when no value is set.
    /// </summary>
    public int Port { get; init; }
    public string? LocalIpHint { get; init; }
    public bool HostReachable { get; init; }
    public bool ProbeOk { get; init; }
    public bool CurrentOk { get; init; }
    /// <summary>
    /// These three texts default to empty strings, not null.
    /// </summary>
    public string Headline { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Guidance { get; init; } = "";
    public string? AgentName { get; init; }
    public string? DeviceName { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Uuid { get; init; }
    public string? MtConnectVersion { get; init; }
    public int DataItemCount { get; init; }
    public int ObservationCount { get; init; }
    public string? NextSequence { get; init; }
    public DateTimeOffset? NewestObservationUtc { get; init; }
    public double? DataAgeSeconds { get; init; }
    /// <summary>
    /// Both lists default to an empty array, so they are not null unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<string> SampleValues { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CapabilityNotes { get; init; } = Array.Empty<string>();
    public string? Error { get; init; }
}

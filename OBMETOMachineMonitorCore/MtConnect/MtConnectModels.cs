/*
 * Init-only models that carry parsed MTConnect probe and current responses. A probe result holds
 * devices, each with its data items, while a current result holds a flat list of observations plus
 * sequence fields. Collections default to empty arrays and RawXml to an empty string, so callers
 * can iterate without null checks. Timestamps and sequences stay as strings and are parsed by
 * callers such as the diagnostics code.
 */
namespace OBMETO.MachineMonitor.Core.MtConnect;

public sealed class MtConnectDataItem
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// Although Type is required, the diagnostics code still falls back to Id when it is null.
    /// </summary>
    public required string Type { get; init; }
    public string? Category { get; init; }
    public string? SubType { get; init; }
    public string? Units { get; init; }
    public string? Component { get; init; }
}

public sealed class MtConnectDeviceInfo
{
    public string? Name { get; init; }
    public string? Uuid { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? SerialNumber { get; init; }
    public IReadOnlyList<MtConnectDataItem> DataItems { get; init; } = Array.Empty<MtConnectDataItem>();
}

public sealed class MtConnectProbeResult
{
    public required string Endpoint { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? AgentInstanceId { get; init; }
    public string? Version { get; init; }
    public IReadOnlyList<MtConnectDeviceInfo> Devices { get; init; } = Array.Empty<MtConnectDeviceInfo>();
    public string RawXml { get; init; } = "";
}

public sealed class MtConnectObservation
{
    public required string DataItemId { get; init; }
    public string? Name { get; init; }
    public string? Type { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// The diagnostics code parses this with DateTimeOffset.TryParse and ignores values that fail
    /// to parse.
    /// </summary>
    public string? Timestamp { get; init; }
    public string? Sequence { get; init; }
    public string? Value { get; init; }
}

public sealed class MtConnectCurrentResult
{
    public required string Endpoint { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// The diagnostics code copies this value into its report unchanged.
    /// </summary>
    public string? NextSequence { get; init; }
    public string? InstanceId { get; init; }
    public string? FirstSequence { get; init; }
    public string? LastSequence { get; init; }
    public IReadOnlyList<MtConnectObservation> Observations { get; init; } = Array.Empty<MtConnectObservation>();
    public string RawXml { get; init; } = "";
}

/*
 * Settable records for machines, their event log, downtime periods, alarms, alerts and stored OEE
 * metrics. Each record other than MachineRecord refers to its machine through MachineId.
 * MachineRecord mixes connection and configuration settings, last-observed controller values kept
 * as strings, and grouping fields. OeeEngine reads the ideal cycle, manual part counts and
 * PartCount from it, and reads STATE_CHANGE events and downtime periods from the other records.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

public sealed class MachineRecord
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    /// <summary>
    /// Defaults to 5000 when no port is given.
    /// </summary>
    public int Port { get; set; } = 5000;
    public string EndpointUrl { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? MtconnectUuid { get; set; }
    public string? DeviceName { get; set; }
    public string? Make { get; set; }
    public string? Model { get; set; }
    public string? ControlModel { get; set; }
    public bool IsDemo { get; set; }
    public MachineState CurrentState { get; set; } = MachineState.Unknown;
    /// <summary>
    /// OeeEngine computes Performance only when this is above zero and both run time and parts are
    /// positive.
    /// </summary>
    public double? IdealCycleSeconds { get; set; }
    /// <summary>
    /// OeeEngine uses these only when both are set and their sum is above zero. For example, 95
    /// good and 5 scrap give a Quality of 95 / 100 = 0.95.
    /// </summary>
    public int? PartsGoodManual { get; set; }
    public int? PartsScrapManual { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }

    // Last-known observed values.
    public string? CurrentProgram { get; set; }
    /// <summary>
    /// Kept as a string. OeeEngine parses it with int.TryParse, so a non-numeric value counts as 0
    /// parts and disables Performance.
    /// </summary>
    public string? PartCount { get; set; }
    public string? Execution { get; set; }
    public string? Mode { get; set; }
    public string? Availability { get; set; }
    public string? LastError { get; set; }

    // Grouping metadata.
    public string? SiteName { get; set; }
    public string? Department { get; set; }
    public string? MachineGroup { get; set; }
}

public sealed class MachineEventRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public DateTimeOffset TsUtc { get; set; }
    /// <summary>
    /// OeeEngine only uses events whose type is exactly "STATE_CHANGE" and that have a non-null
    /// ToState.
    /// </summary>
    public string EventType { get; set; } = "";
    /// <summary>
    /// State names as text. OeeEngine parses them with Enum.TryParse&lt;MachineState&gt;, and a
    /// ToState that fails to parse leaves the previous state in force.
    /// </summary>
    public string? FromState { get; set; }
    public string? ToState { get; set; }
    public string? Program { get; set; }
    public string? Detail { get; set; }
}

public sealed class DowntimeEventRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// When null, OeeEngine counts the downtime as lasting to the end of the window it is
    /// computing.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public double? DurationSeconds { get; set; }
    /// <summary>
    /// Defaults to "UNKNOWN", the same key StateMapper.DowntimeCategory returns for states it does
    /// not list.
    /// </summary>
    public string Category { get; set; } = "UNKNOWN";
    public string? AutoReason { get; set; }
    public string? OperatorReason { get; set; }
    public string? ReasonCode { get; set; }
}

public sealed class AlarmRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? ConditionType { get; set; }
    public string Severity { get; set; } = "Fault";
    public string? Message { get; set; }
    public bool Active { get; set; }
}

public sealed class AlertRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public DateTimeOffset TsUtc { get; set; }
    public string AlertType { get; set; } = "";
    public string Severity { get; set; } = "Warning";
    public string Message { get; set; } = "";
    public DateTimeOffset? AcknowledgedAt { get; set; }
}

public sealed class OeeMetricRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public DateTimeOffset PeriodStart { get; set; }
    public DateTimeOffset PeriodEnd { get; set; }
    /// <summary>
    /// Defaults to "shift". OeeEngine.RecomputeAllToday writes "day" instead.
    /// </summary>
    public string PeriodType { get; set; } = "shift";
    /// <summary>
    /// OeeEngine always sets Availability, clamped to 0..1.5. Performance, Quality and Oee stay
    /// null when their inputs are missing.
    /// </summary>
    public double? Availability { get; set; }
    public double? Performance { get; set; }
    public double? Quality { get; set; }
    public double? Oee { get; set; }
    public double RunSeconds { get; set; }
    public double IdleSeconds { get; set; }
    public double DownSeconds { get; set; }
    public int PartsTotal { get; set; }
    public string? Notes { get; set; }
}

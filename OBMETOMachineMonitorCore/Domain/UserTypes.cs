/*
 * Settable records for application users and for downtime and reject reason codes. Each has an
 * Active flag that defaults to true, so a new entry is active until it is switched off.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

public sealed class AppUser
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Defaults to "Operator" when no role is given.
    /// </summary>
    public string Role { get; set; } = "Operator";
    public string PasswordHash { get; set; } = "";
    public bool Active { get; set; } = true;
}

public sealed class DowntimeReasonCode
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Defaults to "UNPLANNED" when no category is given.
    /// </summary>
    public string Category { get; set; } = "UNPLANNED";
    public bool Active { get; set; } = true;
}

public sealed class RejectReasonCode
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Active { get; set; } = true;
}

namespace OBMETO.MachineMonitor.Core.Domain;

/// <summary>
/// SMTP / email‑alert configuration.
/// </summary>
public sealed class SmtpSettings
{
    /// <summary>Master switch for email alerts.</summary>
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    /// <summary>587 = STARTTLS submission, 465 = implicit SSL.</summary>
    public int Port { get; set; } = 587;
    /// <summary>
    /// UseSsl is separate from Port, so a mismatched pair such as 465 with STARTTLS-style settings
    /// is possible.
    /// </summary>
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    /// <summary>
    /// Held as plain text in memory and in whatever store serialises this object.
    /// </summary>
    public string Password { get; set; } = "";
    public string FromAddress { get; set; } = "";
    /// <summary>Comma, semicolon or whitespace‑separated list.</summary>
    public string ToAddresses { get; set; } = "";
    /// <summary>Threshold used by the "machine offline" alert.</summary>
    public int IdleMinutesThreshold { get; set; } = 10;
}

/// <summary>
/// Record of an alert notification and whether its dispatch succeeded.
/// </summary>
public sealed class NotificationLog
{
    public long Id { get; set; }
    /// <summary>
    /// Null when the notification was not raised by a stored alert.
    /// </summary>
    public long? AlertId { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public string Channel { get; set; } = "Email";
    /// <summary>
    /// One row per recipient or one per send is up to the caller; both shapes fit this record.
    /// </summary>
    public string Recipient { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>Sent | Failed | PartialFail | Skipped</summary>
    public string Status { get; set; } = "";
}

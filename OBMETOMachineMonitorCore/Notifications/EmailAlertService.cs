using System.Globalization;
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Notifications;

/// <summary>
/// SMTP settings (one "smtp.*" database setting per field), test mail, report delivery and alert
/// mail. Sends with MailKit, which handles 587 STARTTLS and 465 implicit SSL.
/// </summary>
public sealed class EmailAlertService
{
    private readonly MonitorDatabase _db;

    public EmailAlertService(MonitorDatabase db) => _db = db;

    /// <summary>Unset or unreadable settings keep the SmtpSettings defaults.</summary>
    public SmtpSettings LoadSettings()
    {
        var s = new SmtpSettings();
        if (bool.TryParse(_db.GetSetting("smtp.enabled"), out var enabled)) s.Enabled = enabled;
        s.Host = _db.GetSetting("smtp.host") ?? s.Host;
        if (int.TryParse(_db.GetSetting("smtp.port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)) s.Port = port;
        if (bool.TryParse(_db.GetSetting("smtp.ssl"), out var ssl)) s.UseSsl = ssl;
        s.Username = _db.GetSetting("smtp.user") ?? s.Username;
        s.Password = _db.GetSetting("smtp.password") ?? s.Password;
        s.FromAddress = _db.GetSetting("smtp.from") ?? s.FromAddress;
        s.ToAddresses = _db.GetSetting("smtp.to") ?? s.ToAddresses;
        if (int.TryParse(_db.GetSetting("idle.threshold.minutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var idle)) s.IdleMinutesThreshold = idle;
        return s;
    }

    public void SaveSettings(SmtpSettings s)
    {
        _db.SetSetting("smtp.enabled", s.Enabled.ToString());
        _db.SetSetting("smtp.host", s.Host);
        _db.SetSetting("smtp.port", s.Port.ToString(CultureInfo.InvariantCulture));
        _db.SetSetting("smtp.ssl", s.UseSsl.ToString());
        _db.SetSetting("smtp.user", s.Username);
        _db.SetSetting("smtp.password", s.Password);
        _db.SetSetting("smtp.from", s.FromAddress);
        _db.SetSetting("smtp.to", s.ToAddresses);
        _db.SetSetting("idle.threshold.minutes", s.IdleMinutesThreshold.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Sends one plain-text mail; a null <paramref name="to"/> sends to every address in
    /// ToAddresses. Throws when nothing can be sent.
    /// </summary>
    public async Task SendAsync(string? to, string subject, string body, CancellationToken ct = default)
    {
        var s = LoadSettings();
        var recipients = Regex.Split(to ?? s.ToAddresses, @"[,;\s]+").Where(a => a.Length > 0).ToList();
        if (string.IsNullOrWhiteSpace(s.Host)) throw new InvalidOperationException("SMTP host is not set.");
        if (recipients.Count == 0) throw new InvalidOperationException("No recipient address is set.");

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(s.FromAddress.Trim()));
        foreach (var r in recipients) message.To.Add(MailboxAddress.Parse(r));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };

        // UseSsl asks for a secure connection: implicit SSL on 465, STARTTLS otherwise.
        var security = !s.UseSsl ? SecureSocketOptions.None :
            s.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
        using var client = new SmtpClient();
        await client.ConnectAsync(s.Host.Trim(), s.Port, security, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(s.Username))
            await client.AuthenticateAsync(s.Username, s.Password, ct).ConfigureAwait(false);
        await client.SendAsync(message, ct).ConfigureAwait(false);
        await client.DisconnectAsync(true, ct).ConfigureAwait(false);
    }

    public async Task<(bool Ok, string Message)> SendTestAsync()
    {
        var s = LoadSettings();
        if (!s.Enabled) return (false, "Email alerts are disabled.");
        if (string.IsNullOrWhiteSpace(s.Host)) return (false, "SMTP host is not set.");
        if (string.IsNullOrWhiteSpace(s.FromAddress)) return (false, "From address is not set.");
        if (string.IsNullOrWhiteSpace(s.ToAddresses)) return (false, "To addresses are not set.");
        try
        {
            await SendAsync(null, "[OBMETO] Test email",
                $"Test email from OBMETO Machine Monitor, sent {DateTimeOffset.Now:g} through {s.Host}:{s.Port}.").ConfigureAwait(false);
            return (true, "Test email sent to " + s.ToAddresses);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Mails the unacknowledged Critical alerts that have no NotificationLog row yet, together in
    /// one mail, and records one row per alert (Sent or Failed), so each alert is tried once. A
    /// CONNECTION_LOST alert waits until it is IdleMinutesThreshold old; a machine back online by
    /// then gets a Skipped row instead. Disabled or unconfigured: nothing is sent or recorded.
    /// </summary>
    public async Task ProcessPendingAlertsAsync(CancellationToken ct = default)
    {
        var s = LoadSettings();
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.FromAddress) || string.IsNullOrWhiteSpace(s.ToAddresses))
            return;

        var now = DateTimeOffset.UtcNow;
        var logged = _db.GetNotifiedAlertIds();
        var due = new List<AlertRecord>();
        foreach (var a in _db.GetAlerts(500, activeOnly: true))
        {
            if (a.Severity != "Critical" || logged.Contains(a.Id)) continue;
            if (a.AlertType == "CONNECTION_LOST")
            {
                if (now - a.TsUtc < TimeSpan.FromMinutes(s.IdleMinutesThreshold)) continue;
                if (_db.GetMachine(a.MachineId)?.CurrentState != MachineState.Offline)
                {
                    Record(a, s, "", "Skipped", now);
                    continue;
                }
            }
            due.Add(a);
        }
        if (due.Count == 0) return;

        due.Reverse(); // oldest first in the mail
        var subject = due.Count == 1 ? "[OBMETO Alert] " + due[0].Message : $"[OBMETO Alert] {due.Count} critical alerts";
        var body = string.Join("\n", due.Select(a => $"{a.TsUtc.ToLocalTime():g}  {a.AlertType}  {a.Message}")) +
                   "\n\nOBMETO Machine Monitor is read-only and cannot control CNCs.";
        var status = "Sent";
        try { await SendAsync(null, subject, body, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { status = "Failed"; }
        foreach (var a in due) Record(a, s, subject, status, DateTimeOffset.UtcNow);
    }

    private void Record(AlertRecord alert, SmtpSettings s, string subject, string status, DateTimeOffset at) =>
        _db.InsertNotification(new NotificationLog
        {
            AlertId = alert.Id, SentAt = at, Channel = "Email", Recipient = s.ToAddresses, Subject = subject, Status = status
        });
}

/*
 * Builds a plain-text support report from the license service, the database, the collector and
 * selected settings, and can wrap it in a zip holding one diagnostics.txt entry. BuildTextReport
 * appends fixed sections in a set order, and WriteZip calls it and stores its result. Alert
 * messages, machine errors and setting values pass through Sanitize. Setting keys are checked by
 * IsSensitiveKey, so values that look like secrets are masked before output.
 */
using System.IO.Compression;
using System.Text;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Intelligence;
using OBMETO.MachineMonitor.Core.Licensing;

namespace OBMETO.MachineMonitor.Core.Support;

/// <summary>
/// Builds a compact, paste-friendly diagnostics report so support staff can see
/// the client environment without sharing the whole SQLite database.
/// </summary>
public static class DiagnosticsExport
{
    /// <summary>
    /// IsSensitiveKey matches these as case-insensitive substrings, so "openai.api_key" is caught
    /// by "api_key" as well as by its own entry.
    /// </summary>
    private static readonly HashSet<string> RedactedSettingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "smtp.password",
        "smtp_password",
        "ai.api_key",
        "ai.apikey",
        "openai.api_key",
        "api_key",
        "password",
        "secret",
        "token",
    };

    public static string BuildTextReport(MonitorDatabase db, ILicenseService license, CollectorHost collector, string? extraNotes = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("OBMETO Machine Monitor — Support Diagnostics");
        // The "O" round-trip format keeps the offset and fractional seconds.
        sb.AppendLine($"GeneratedUtc: {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"MachineName: {Environment.MachineName}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($"AppBase: {AppContext.BaseDirectory}");
        sb.AppendLine();

        sb.AppendLine("== License ==");
        sb.AppendLine($"HardwareId: {license.HardwareId}");
        sb.AppendLine($"IsLicensed: {license.IsLicensed}");
        sb.AppendLine($"Edition: {license.Current.Edition}");
        sb.AppendLine($"MaxMachines: {license.Current.MaxMachines}");
        sb.AppendLine($"Customer: {license.Current.Customer}");
        sb.AppendLine($"Status: {license.Current.StatusMessage}");
        // A null expiry prints "(none)" rather than an empty value.
        sb.AppendLine($"ExpiresAt: {license.Current.ExpiresAt?.ToString("u") ?? "(none)"}");
        sb.AppendLine($"LicenseStorePath: {license.LicenseStorePath}");
        sb.AppendLine();

        sb.AppendLine("== Database ==");
        sb.AppendLine($"DbPath: {db.DbPath}");
        sb.AppendLine($"DbExists: {System.IO.File.Exists(db.DbPath)}");
        // If FileInfo throws, as it can for a malformed path, only the DbBytes line is lost and
        // the rest of the report still builds.
        try
        {
            var info = new FileInfo(db.DbPath);
            sb.AppendLine($"DbBytes: {(info.Exists ? info.Length : 0)}");
        }
        catch { /* ignore */ }
        // An unset demo.mode reports "0".
        sb.AppendLine($"demo.mode: {(db.GetSetting("demo.mode") ?? "0")}");
        sb.AppendLine();

        sb.AppendLine("== Collector ==");
        sb.AppendLine($"IsRunning: {collector.IsRunning}");
        sb.AppendLine($"Status: {collector.Status}");
        sb.AppendLine();

        sb.AppendLine("== Machines ==");
        foreach (var m in db.GetMachines())
        {
            sb.AppendLine(
                $"- id={m.Id} name={m.Name} demo={m.IsDemo} enabled={m.Enabled} state={m.CurrentState} " +
                $"endpoint={m.EndpointUrl} lastError={Sanitize(m.LastError)} lastSeen={m.LastSeenAt:u} " +
                $"program={m.CurrentProgram} parts={m.PartCount}");
        }
        sb.AppendLine();

        sb.AppendLine("== Recent Alerts (20) ==");
        foreach (var a in db.GetAlerts(20, activeOnly: true))
        {
            sb.AppendLine($"- {a.TsUtc:u} [{a.Severity}] {a.AlertType}: {Sanitize(a.Message)}");
        }
        sb.AppendLine();

        sb.AppendLine("== App Settings (redacted) ==");
        // The AI settings are one JSON value under "ai.settings", which also holds the API key, so
        // only its endpoint, model and enabled flag are read out of it.
        var ai = new OpenAiCompatibleLlmClient(db).Load();
        // The key list is fixed, and the three ai.* keys take their values from the loaded AI
        // settings instead of raw setting rows.
        foreach (var key in SafeSettingKeys(db))
        {
            var raw = key switch
            {
                "ai.base_url" => ai.Endpoint,
                "ai.model" => ai.Model,
                "ai.enabled" => ai.Enabled.ToString(),
                _ => db.GetSetting(key) ?? ""
            };
            // A key containing any redacted fragment prints a mask in place of its value. Other
            // values still go through Sanitize, so a value shaped like a key is masked too.
            sb.AppendLine(IsSensitiveKey(key) ? $"{key}=***REDACTED***" : $"{key}={Sanitize(raw)}");
        }

        // Notes are written as given, without Sanitize, and null or whitespace-only notes add no
        // section.
        if (!string.IsNullOrWhiteSpace(extraNotes))
        {
            sb.AppendLine();
            sb.AppendLine("== Notes ==");
            sb.AppendLine(extraNotes);
        }

        sb.AppendLine();
        sb.AppendLine("== Redaction notice ==");
        sb.AppendLine("This export excludes private RSA keys, Stripe secrets, Supabase keys, SMTP passwords, and API keys.");

        return sb.ToString();
    }

    public static string WriteZip(MonitorDatabase db, ILicenseService license, CollectorHost collector, string destinationZipPath, string? extraNotes = null)
    {
        // The full path is used, so a bare file name lands in the current directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(destinationZipPath))!;
        Directory.CreateDirectory(dir);
        // ZipArchiveMode.Create opens the file as new and fails if it already exists, so any
        // earlier file at this path is removed first.
        if (File.Exists(destinationZipPath)) File.Delete(destinationZipPath);

        var txt = BuildTextReport(db, license, collector, extraNotes);
        // The writer is disposed before the archive, which flushes the entry before the zip is
        // finalized. Once these blocks end, the file on disk is complete.
        using (var zip = ZipFile.Open(destinationZipPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("diagnostics.txt").Open()))
        {
            writer.Write(txt);
        }

        // Returns the path as it was passed, not the full path resolved above.
        return destinationZipPath;
    }

    private static IEnumerable<string> SafeSettingKeys(MonitorDatabase db)
    {
        // Yielded lazily in this order, which is the order the settings appear in the report.
        var keys = new[] { "demo.mode", "smtp.host", "smtp.port", "smtp.user", "smtp.from", "smtp.enabled", "ai.base_url", "ai.model", "ai.enabled", "idle.threshold.minutes" };
        foreach (var key in keys) yield return key;
    }

    private static bool IsSensitiveKey(string key) =>
        RedactedSettingKeys.Any(s => key.Contains(s, StringComparison.OrdinalIgnoreCase));

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // The "BEGIN " check looks anywhere in the text, while the other three look only at its
        // start. All four are ordinal, so case must match.
        if (value.Contains("BEGIN ", StringComparison.Ordinal) ||
            value.StartsWith("sk_", StringComparison.Ordinal) ||
            value.StartsWith("whsec_", StringComparison.Ordinal) ||
            value.StartsWith("eyJ", StringComparison.Ordinal))
        {
            return "***REDACTED***";
        }

        // Long text is cut to 500 characters plus an ellipsis, so a 600-character error prints as
        // 501 characters.
        return value.Length > 500 ? value[..500] + "…" : value;
    }
}

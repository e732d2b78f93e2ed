/*
 * Keeps ReportPreferences as compact camel-case JSON, either under one settings key or, when no
 * database is given, in a report-preferences.json file. Load and Save choose the place with the
 * same null check, so an instance reads back what it wrote.
 */
using System.Text.Json;
using OBMETO.MachineMonitor.Core.Data;

namespace OBMETO.MachineMonitor.Core.Reporting;

/// <summary>
/// Stores report preferences in the settings table, or in a local JSON file when no database is
/// supplied — the same pattern as the view preferences.
/// </summary>
public sealed class ReportPreferencesStore
{
    public const string SettingKey = "reports.preferences";
    private readonly MonitorDatabase? _db;
    private readonly string _fallbackPath;

    public ReportPreferencesStore(MonitorDatabase? db = null, string? fallbackDirectory = null)
    {
        _db = db;
        var dir = fallbackDirectory
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "OBMETO", "MachineMonitor");
        // Runs even when a database is supplied, so the fallback folder always exists.
        Directory.CreateDirectory(dir);
        _fallbackPath = Path.Combine(dir, "report-preferences.json");
    }

    /// <summary>Missing, blank or unreadable preferences give the defaults.</summary>
    public ReportPreferences Load()
    {
        // With a database, the file is never read, even if one exists.
        var raw = _db is not null ? _db.GetSetting(SettingKey) : File.Exists(_fallbackPath) ? File.ReadAllText(_fallbackPath) : null;
        if (string.IsNullOrWhiteSpace(raw)) return new ReportPreferences();
        try
        {
            // The JSON literal null deserializes to null, which also gives defaults.
            return JsonSerializer.Deserialize<ReportPreferences>(raw, JsonOptions) ?? new ReportPreferences();
        }
        catch
        {
            return new ReportPreferences();
        }
    }

    public void Save(ReportPreferences prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        var json = JsonSerializer.Serialize(prefs, JsonOptions);
        if (_db is not null)
            _db.SetSetting(SettingKey, json);
        else
            File.WriteAllText(_fallbackPath, json);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

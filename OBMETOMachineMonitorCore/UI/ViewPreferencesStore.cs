/*
 * Loads and saves ViewPreferences as camel-case JSON, either under one settings key in the
 * database or, with no database, in a view-preferences.json file. Both Load and Save run Clamp, so
 * out-of-range values read back are corrected and saved values stay in range.
 */
using System.Text.Json;
using OBMETO.MachineMonitor.Core.Data;

namespace OBMETO.MachineMonitor.Core.UI;

/// <summary>
/// Stores view preferences in the same settings table as everything else,
/// or in a local JSON file when no database is supplied.
/// </summary>
public sealed class ViewPreferencesStore
{
    public const string SettingKey = "ui.view_preferences";
    private readonly MonitorDatabase? _db;
    private readonly string _fallbackPath;

    /// <summary>The fallback path is used when no database is supplied.</summary>
    public ViewPreferencesStore(MonitorDatabase? db = null, string? fallbackDirectory = null)
    {
        _db = db;
        var dir = fallbackDirectory
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "OBMETO", "MachineMonitor");
        // The directory is created even when a database is supplied and the file is never used.
        Directory.CreateDirectory(dir);
        _fallbackPath = Path.Combine(dir, "view-preferences.json");
    }

    public ViewPreferences Load()
    {
        var raw = TryRead();
        if (string.IsNullOrWhiteSpace(raw)) return ViewPreferences.CreateDefault();
        try
        {
            // A stored JSON null yields defaults, and properties absent from the JSON keep their
            // initializer values.
            var prefs = JsonSerializer.Deserialize<ViewPreferences>(raw, JsonOptions) ?? ViewPreferences.CreateDefault();
            prefs.Clamp();
            return prefs;
        }
        catch
        {
            // Malformed or mistyped JSON falls back to defaults without rewriting the stored
            // value. It stays stored until the next Save.
            return ViewPreferences.CreateDefault();
        }
    }

    public void Save(ViewPreferences prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        // Clamp changes the caller's object, not a copy.
        prefs.Clamp();
        var json = JsonSerializer.Serialize(prefs, JsonOptions);
        if (_db is not null)
        {
            _db.SetSetting(SettingKey, json);
        }
        else
        {
            File.WriteAllText(_fallbackPath, json);
        }
    }

    private string? TryRead()
    {
        if (_db is not null)
        {
            return _db.GetSetting(SettingKey);
        }

        // File read errors propagate out of Load, because only deserialization sits inside its
        // try.
        return File.Exists(_fallbackPath) ? File.ReadAllText(_fallbackPath) : null;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

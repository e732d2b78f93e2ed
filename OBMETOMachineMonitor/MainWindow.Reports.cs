/*
 * Drives the Reports area of the main window. It reads report kind, cadence, date preset, machine
 * and shift from combo boxes, builds analytics snapshots and report documents through App.Shop,
 * renders a text preview, and saves schedules and report preferences. The parse helpers fall back
 * to fixed defaults (Today, Executive, Weekly) when nothing is selected or a label is not
 * recognised, so callers always get a value. The Intelligence and Opportunity kinds are gated in
 * two ways: EnsureIntelligence prompts the user, while TryBuildReport only returns an error
 * string. Saved preferences are copied into both the preference combos and the report combos, so
 * the report form opens on the stored defaults.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.Reporting;
using LicFeat = OBMETO.MachineMonitor.Core.Licensing.LicenseFeatures;
using ReportRange = OBMETO.MachineMonitor.Core.Analytics.DateRangePreset;

namespace OBMETO.MachineMonitor;

public partial class MainWindow
{
    /// <summary>
    /// Saves a recurring schedule only after the Reports license check and, for Intelligence or
    /// Opportunity kinds, the Intelligence check. The schedule object carries no From/To dates, so
    /// a Custom preset is stored as ThisWeek.
    /// </summary>
    private void ReportSaveSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLicense(LicFeat.Reports)) return;
        try
        {
            var kind = ParseReportKind(ReportKindCombo);
            // EnsureIntelligence may show a dialog and switch tabs. Returning here means nothing
            // is saved.
            if (RequiresIntelligenceKind(kind) && !EnsureIntelligence("Intelligence and Opportunity reports need a Growth (or higher) plan."))
                return;
            var cadence = ParseCadence(ReportCadenceCombo);
            var preset = ParsePreset(ReportDatePreset);
            var schedule = new ReportSchedule
            {
                Kind = kind,
                Cadence = cadence,
                DateRangePreset = preset == ReportRange.Custom ? ReportRange.ThisWeek : preset,
                MachineId = SelectedMachineId(ReportMachineFilter),
                ShiftName = SelectedShiftName(ReportShiftFilter),
                Enabled = true
            };
            // The status text is built from the object SaveSchedule returns. DeliveryNote is
            // appended only when it is not blank, for example "Schedule saved: Executive ·
            // Weekly".
            var saved = App.Shop.ReportSchedules.SaveSchedule(schedule);
            ReportPathText.Text = $"Schedule saved: {saved.Kind} · {saved.Cadence}" +
                                  (string.IsNullOrWhiteSpace(saved.DeliveryNote) ? "" : " · " + saved.DeliveryNote);
            StatusText.Text = ReportPathText.Text;
        }
        catch (Exception ex)
        {
            // Any failure from parsing, building or saving the schedule is shown in a message box
            // rather than escaping the click handler.
            MessageBox.Show(ex.Message, "Save Schedule");
        }
    }

    /// <summary>
    /// Loads the stored preferences and overwrites only the default range and kind, so every other
    /// loaded field is saved back unchanged.
    /// </summary>
    private void SaveReportPrefs_Click(object sender, RoutedEventArgs e)
    {
        var prefs = App.Shop.ReportPreferences.Load();
        prefs.DefaultDateRangePreset = ParsePreset(PrefDefaultRange);
        prefs.LastReportKind = ParseReportKind(PrefDefaultKind);
        App.Shop.ReportPreferences.Save(prefs);
        ReportPrefsStatus.Text = "Report preferences saved.";
    }

    /// <summary>
    /// A combo with no item matching the stored value keeps its current selection. Exceptions are
    /// swallowed, so a failed load leaves the form as it was.
    /// </summary>
    private void LoadReportPreferencesUi()
    {
        try
        {
            var prefs = App.Shop.ReportPreferences.Load();
            SelectPresetItem(PrefDefaultRange, prefs.DefaultDateRangePreset);
            SelectKindItem(PrefDefaultKind, prefs.LastReportKind);
            SelectPresetItem(ReportDatePreset, prefs.DefaultDateRangePreset);
            SelectKindItem(ReportKindCombo, prefs.LastReportKind);
        }
        catch { }
    }

    /// <summary>
    /// Returns false only for a missing Intelligence feature. The outputs are meant to be passed on
    /// to FormatReportPreview, which dereferences both doc and snap.
    /// </summary>
    private bool TryBuildReport(out ReportDocument? doc, out PeriodAnalyticsSnapshot? snap, out string error)
    {
        doc = null;
        snap = null;
        error = "";
        var kind = ParseReportKind(ReportKindCombo);
        // Unlike EnsureIntelligence, this check shows no dialog and reports only through error.
        if (RequiresIntelligenceKind(kind) && !App.Shop.License.HasFeature(LicFeat.Intelligence))
        {
            error = "Intelligence/Opportunity report kinds require the Intelligence license feature.";
            return false;
        }
        // For a Custom preset without both dates, BuildSnapFromUi throws
        // InvalidOperationException. It is not caught here, so callers must handle it.
        snap = BuildSnapFromUi(ReportDatePreset, ReportFromDate, ReportToDate, ReportMachineFilter, ReportShiftFilter, force: true);
        var machineId = SelectedMachineId(ReportMachineFilter);
        doc = App.Shop.BuildReport(kind, snap, machineId);
        // An insufficient-data document still returns true, with the message in error. Callers
        // have to check error as well as the return value.
        if (doc.InsufficientData)
        {
            error = string.IsNullOrWhiteSpace(doc.EmptyMessage) ? "Not enough data for this report." : doc.EmptyMessage;
            return true;
        }
        return true;
    }

    /// <summary>
    /// Produces a plain-text preview: header lines, an optional subtitle, then each section's
    /// summary, key/value pairs, bullets and tables, followed by disclaimers and the footer.
    /// </summary>
    private static string FormatReportPreview(ReportDocument doc, PeriodAnalyticsSnapshot snap)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{doc.BrandName} · {doc.Title}");
        sb.AppendLine($"Mode: {doc.ModeLabel} ({(snap.IsDemo ? "DEMO" : snap.Mode)})");
        sb.AppendLine($"Range: {doc.DateRangeLabel}");
        sb.AppendLine($"Generated: {doc.GeneratedAt.ToLocalTime():g}");
        if (!string.IsNullOrWhiteSpace(doc.Subtitle)) sb.AppendLine(doc.Subtitle);
        sb.AppendLine();
        // The empty message is printed when data is insufficient or there are no sections. Any
        // sections are still written after it.
        if (doc.InsufficientData || doc.Sections.Count == 0)
            sb.AppendLine(string.IsNullOrWhiteSpace(doc.EmptyMessage) ? "Not enough data for this report." : doc.EmptyMessage);

        foreach (var section in doc.Sections)
        {
            sb.AppendLine($"## {section.Title}");
            if (!string.IsNullOrWhiteSpace(section.Summary)) sb.AppendLine(section.Summary);
            foreach (var kv in section.KeyValues)
                sb.AppendLine($"  {kv.Label}: {kv.Value}");
            foreach (var bullet in section.Bullets)
                sb.AppendLine($"  • {bullet}");
            foreach (var table in section.Tables)
            {
                sb.AppendLine($"  [{table.Title}]");
                if (table.Headers.Count > 0)
                    sb.AppendLine("  " + string.Join(" | ", table.Headers));
                // Only the first 12 rows of each table are shown. A 30-row table previews 12 rows,
                // with no marker for the rest.
                foreach (var row in table.Rows.Take(12))
                    sb.AppendLine("  " + string.Join(" | ", row));
            }
            sb.AppendLine();
        }

        foreach (var d in doc.Disclaimers)
            sb.AppendLine($"Note: {d}");
        sb.AppendLine(doc.Footer);
        return sb.ToString();
    }

    /// <summary>
    /// Only the Custom preset uses the pickers. Every other preset passes null start and end and
    /// lets GetPeriodAnalytics resolve the range.
    /// </summary>
    private PeriodAnalyticsSnapshot BuildSnapFromUi(
        System.Windows.Controls.ComboBox presetBox,
        System.Windows.Controls.DatePicker fromPicker,
        System.Windows.Controls.DatePicker toPicker,
        System.Windows.Controls.ComboBox machineBox,
        System.Windows.Controls.ComboBox shiftBox,
        bool force)
    {
        var preset = ParsePreset(presetBox);
        DateTimeOffset? start = null, end = null;
        if (preset == ReportRange.Custom)
        {
            if (fromPicker.SelectedDate == null || toPicker.SelectedDate == null)
                throw new InvalidOperationException("Custom range requires From and To dates.");
            start = new DateTimeOffset(fromPicker.SelectedDate.Value);
            // The end is the last second of the To day. From 3 Mar and To 5 Mar give start 3 Mar
            // 00:00:00 and end 5 Mar 23:59:59.
            end = new DateTimeOffset(toPicker.SelectedDate.Value).AddDays(1).AddSeconds(-1);
        }

        return App.Shop.GetPeriodAnalytics(preset, start, end,
            SelectedMachineId(machineBox), null, SelectedShiftName(shiftBox), force);
    }

    /// <summary>
    /// Returns true at once when the Intelligence feature is licensed. Otherwise it asks Yes/No and
    /// returns false either way; Yes also switches Tabs to index 11, the tab the prompt offers to
    /// open.
    /// </summary>
    private bool EnsureIntelligence(string? message = null)
    {
        if (App.Shop.License.HasFeature(LicFeat.Intelligence)) return true;
        if (MessageBox.Show((message ?? "Opportunities and full shop analysis are included on Growth and higher plans.")
                            + "\n\nOpen the License tab now?",
                "Plan upgrade needed", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            Tabs.SelectedIndex = 11;
        return false;
    }

    private static bool RequiresIntelligenceKind(ReportKind kind)
        => kind is ReportKind.Intelligence or ReportKind.Opportunity;

    /// <summary>
    /// Builds the Reports folder under the user's Documents folder. CreateDirectory does nothing
    /// when the folder already exists, so this is safe to call before each write.
    /// </summary>
    private static string ReportsDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBMETO Machine Monitor", "Reports");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Reads the selected ComboBoxItem's text. No selection is treated as "Today", and a label
    /// DateRangeEngine cannot parse also gives Today.
    /// </summary>
    private static ReportRange ParsePreset(System.Windows.Controls.ComboBox box)
    {
        var label = (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Today";
        return DateRangeEngine.TryParsePreset(label, out var p) ? p : ReportRange.Today;
    }

    /// <summary>
    /// Prefix matching lets longer labels that start with "Intelligence" or "Opportunity" map to
    /// those kinds. Other labels are parsed as enum names ignoring case, falling back to Executive.
    /// </summary>
    private static ReportKind ParseReportKind(System.Windows.Controls.ComboBox box)
    {
        var t = (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Executive";
        if (t.StartsWith("Intelligence", StringComparison.OrdinalIgnoreCase)) return ReportKind.Intelligence;
        if (t.StartsWith("Opportunity", StringComparison.OrdinalIgnoreCase)) return ReportKind.Opportunity;
        return Enum.TryParse<ReportKind>(t, true, out var k) ? k : ReportKind.Executive;
    }

    private static ReportScheduleCadence ParseCadence(System.Windows.Controls.ComboBox box)
    {
        var t = (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Weekly";
        return Enum.TryParse<ReportScheduleCadence>(t, true, out var c) ? c : ReportScheduleCadence.Weekly;
    }

    /// <summary>
    /// Returns the machine Id only for a MachineRecord selection with Id above zero; any other
    /// selection gives null.
    /// </summary>
    private static long? SelectedMachineId(System.Windows.Controls.ComboBox box)
        => box.SelectedItem is MachineRecord m && m.Id > 0 ? m.Id : null;

    /// <summary>
    /// Shift items are plain strings. "All shifts" in any case, or a non-string selection, becomes
    /// null.
    /// </summary>
    private static string? SelectedShiftName(System.Windows.Controls.ComboBox box)
    {
        if (box.SelectedItem is not string s || string.Equals(s, "All shifts", StringComparison.OrdinalIgnoreCase))
            return null;
        return s;
    }

    /// <summary>
    /// Maps the preset to its display label, with unknown values shown as "Today". The foreach
    /// casts each item to ComboBoxItem, so the box must hold only ComboBoxItems.
    /// </summary>
    private static void SelectPresetItem(System.Windows.Controls.ComboBox box, ReportRange preset)
    {
        var label = preset switch
        {
            ReportRange.Today => "Today",
            ReportRange.Yesterday => "Yesterday",
            ReportRange.ThisWeek => "This Week",
            ReportRange.LastWeek => "Last Week",
            ReportRange.ThisMonth => "This Month",
            ReportRange.LastMonth => "Last Month",
            ReportRange.Custom => "Custom",
            _ => "Today"
        };
        foreach (System.Windows.Controls.ComboBoxItem item in box.Items)
        {
            if (string.Equals(item.Content?.ToString(), label, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Matches the whole enum name, ignoring case, rather than the prefix matching used in
    /// ParseReportKind.
    /// </summary>
    private static void SelectKindItem(System.Windows.Controls.ComboBox box, ReportKind kind)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in box.Items)
        {
            if (string.Equals(item.Content?.ToString(), kind.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Formats a fraction as a percentage with one decimal, so 0.853 becomes "85.3%" and null
    /// becomes "n/a".
    /// </summary>
    private static string PctOrNa(double? v) => v is { } x ? $"{x:0.0%}" : "n/a";
}

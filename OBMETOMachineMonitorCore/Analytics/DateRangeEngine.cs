/*
 * Resolves named presets or a custom span into an AnalyticsDateRange of UTC instants with a
 * display label. Each preset is first computed as local wall-clock times around an anchor, then
 * given the anchor's UTC offset and converted to UTC. Today and the "this" presets end at the
 * anchor itself, so they cover the period so far. PreviousEquivalent builds a comparison window of
 * equal length that ends where a range starts. TryParsePreset maps loose text onto presets.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Production-grade date range resolution.
///
/// Local-time policy (explicit):
/// - Calendar presets use the machine-local offset in effect at the anchor time.
/// - Custom From/To interpreted in that same local offset, then stored as UTC instants.
/// - Range boundaries are [From, To): half-open to avoid double counting at midnight.
/// - DST days keep the local calendar date intact.
/// </summary>
public static class DateRangeEngine
{
    public static AnalyticsDateRange Resolve(
        DateRangePreset preset,
        DateTimeOffset? now = null,
        DateTimeOffset? customFrom = null,
        DateTimeOffset? customTo = null)
    {
        // Passing now fixes the clock. Otherwise the current local time is the anchor.
        var anchor = (now ?? DateTimeOffset.Now).ToLocalTime();
        var today = anchor.Date;

        (DateTimeOffset fromLocal, DateTimeOffset toLocal) = preset switch
        {
            DateRangePreset.Today => (new DateTimeOffset(today), anchor),
            DateRangePreset.Yesterday => (new DateTimeOffset(today.AddDays(-1)), new DateTimeOffset(today)),
            DateRangePreset.ThisWeek => (StartOfWeek(today), anchor),
            DateRangePreset.LastWeek => (
                StartOfWeek(today).AddDays(-7),
                StartOfWeek(today)),
            DateRangePreset.ThisMonth => (
                new DateTimeOffset(new DateTime(today.Year, today.Month, 1)),
                anchor),
            DateRangePreset.LastMonth => (
                new DateTimeOffset(new DateTime(today.Year, today.Month, 1).AddMonths(-1)),
                new DateTimeOffset(new DateTime(today.Year, today.Month, 1))),
            DateRangePreset.Custom => ResolveCustom(customFrom, customTo, anchor),
            _ => (new DateTimeOffset(today), anchor)
        };

        // Only the wall-clock part is kept, and every boundary gets the anchor's offset, so
        // midnight on a DST-change day stays midnight on that date. Custom inputs keep their local
        // time of day but take the anchor's offset, which shifts the instant when their own offset
        // differs.
        var fromAnchored = new DateTimeOffset(fromLocal.DateTime, anchor.Offset);
        var toAnchored = new DateTimeOffset(toLocal.DateTime, anchor.Offset);

        var label = FormatLabel(preset, fromAnchored, toAnchored);
        return new AnalyticsDateRange
        {
            Preset = preset,
            From = fromAnchored.ToUniversalTime(),
            To = toAnchored.ToUniversalTime(),
            DisplayLabel = label
        };
    }

    public static AnalyticsDateRange PreviousEquivalent(AnalyticsDateRange current)
    {
        var duration = current.Duration;
        // A zero or negative length falls back to one day.
        if (duration <= TimeSpan.Zero)
            duration = TimeSpan.FromDays(1);

        var prevTo = current.From;
        // The length is reused, not the calendar unit. For example, Today resolved at 14:30 runs
        // from midnight to 14:30, so the previous window runs from 09:30 yesterday to midnight.
        var prevFrom = prevTo - duration;
        return new AnalyticsDateRange
        {
            Preset = DateRangePreset.Custom,
            From = prevFrom,
            To = prevTo,
            DisplayLabel = $"{prevFrom.ToLocalTime():MMM d, yyyy} — {prevTo.ToLocalTime():MMM d, yyyy} (previous)"
        };
    }

    public static bool TryParsePreset(string? text, out DateRangePreset preset)
    {
        preset = DateRangePreset.Today;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Matching ignores case, surrounding whitespace and inner spaces, so "Last Week" maps to
        // LastWeek. Unmatched text returns false with the preset left at Today.
        return text.Trim().ToLowerInvariant().Replace(" ", "") switch
        {
            "today" => Assign(DateRangePreset.Today, out preset),
            "yesterday" => Assign(DateRangePreset.Yesterday, out preset),
            "thisweek" => Assign(DateRangePreset.ThisWeek, out preset),
            "lastweek" => Assign(DateRangePreset.LastWeek, out preset),
            "thismonth" => Assign(DateRangePreset.ThisMonth, out preset),
            "lastmonth" => Assign(DateRangePreset.LastMonth, out preset),
            "custom" => Assign(DateRangePreset.Custom, out preset),
            _ => false
        };
    }

    /// <summary>
    /// Lets each switch arm set the out value and return true in one expression.
    /// </summary>
    private static bool Assign(DateRangePreset value, out DateRangePreset preset)
    {
        preset = value;
        return true;
    }

    private static DateTime StartOfWeek(DateTime day)
    {
        // Monday-start weeks
        var delta = ((int)day.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return day.AddDays(-delta).Date;
    }

    private static (DateTimeOffset from, DateTimeOffset to) ResolveCustom(
        DateTimeOffset? customFrom,
        DateTimeOffset? customTo,
        DateTimeOffset now)
    {
        if (customFrom == null || customTo == null)
            throw new ArgumentException("Custom range requires from and to.");
        var from = customFrom.Value.ToLocalTime();
        var to = customTo.Value.ToLocalTime();
        // Both ends are compared after conversion to local time. A missing end, or an end not
        // after the start, throws ArgumentException.
        if (to <= from)
            throw new ArgumentException("Custom range end must be after start.");
        return (from, to);
    }

    private static string FormatLabel(DateRangePreset preset, DateTimeOffset from, DateTimeOffset to)
    {
        // The start shows only its date, while the end adds hours and minutes. Every preset except
        // Custom is prefixed with the preset name.
        var span = $"{from.ToLocalTime():MMM d, yyyy} — {to.ToLocalTime():MMM d, yyyy HH:mm}";
        return preset == DateRangePreset.Custom ? span : $"{preset}: {span}";
    }
}

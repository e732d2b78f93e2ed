/*
 * Turns three kinds of analysis output (waste findings, cycle benchmarks and flagged setups) into
 * one list of OpportunityItem records ranked by score. Each source is converted to estimated
 * minutes per day. Each is priced through ImpactCalculator.FromLostMinutes with one shared set of
 * assumptions and scored as those minutes times a confidence weight. Items from all three sources
 * are then sorted together, so their scores share one minutes-per-day scale.
 */
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Ranks improvement opportunities by IMPACT and CONFIDENCE.</summary>
public sealed class OpportunityEngine
{
    /// <summary>
    /// Each input sequence is enumerated once; empty inputs add nothing, and an empty list comes
    /// back when all three are empty.
    /// </summary>
    public List<OpportunityItem> Rank(IEnumerable<WasteFinding> waste, IEnumerable<CycleBenchmark> benchmarks,
        IEnumerable<SetupAnalysis> setups, ImpactCalculator.Assumptions? money = null)
    {
        // Omitted money assumptions fall back to a default-constructed set, so every item in one
        // call is priced the same way.
        var a = money ?? new ImpactCalculator.Assumptions();
        var items = new List<OpportunityItem>();

        foreach (var w in waste)
        {
            // This always evaluates to 5, so a finding with 100 total minutes yields 20 minutes
            // per day.
            var perDay = Math.Max(1.0, 5.0); // period length proxy
            var minsDay = w.TotalMinutes / perDay;
            var est = ImpactCalculator.FromLostMinutes(minsDay, a);
            items.Add(new OpportunityItem
            {
                Id = $"waste-{w.MachineId}-{w.Kind}",
                MachineId = w.MachineId,
                MachineName = w.MachineName,
                Category = w.Kind,
                Title = $"{w.MachineName}: {Humanize(w.Kind)}",
                Summary = w.Message,
                PotentialMinutesPerDay = minsDay,
                EstimatedUsdPerDay = est.EstimatedUsd,
                Confidence = w.Confidence,
                Provenance = w.Provenance,
                Evidence = w.Evidence,
                Recommendation = "Investigate with evidence; do not treat estimated $ as verified savings.",
                RankScore = minsDay * ConfWeight(w.Confidence),
            });
        }

        // Only benchmarks at least 8% slower than best with at least 8 samples qualify; a null gap
        // fails the pattern and is skipped.
        foreach (var b in benchmarks.Where(x => x.GapVsBestPercent is >= 8 && x.SampleCount >= 8))
        {
            var gap = (b.GapVsBestPercent ?? 0) / 100.0;
            // Prefers the current average, then the overall average, and uses 0 when both are
            // null, which makes the gain 0.
            var curAvg = b.CurrentAverageSeconds ?? b.AverageSeconds ?? 0;
            var cycleGainSec = curAvg * gap;
            var partsPerDayProxy = b.SampleCount / 5.0;
            // Example: a 10% gap on a 300 s average saves 30 s per cycle; 40 samples over the
            // 5-day proxy give 8 parts a day, so 30 × 8 / 60 = 4 minutes per day.
            var minsDay = cycleGainSec * partsPerDayProxy / 60.0;
            var est = ImpactCalculator.FromLostMinutes(minsDay, a);
            // Cycle items get a 1.2 score multiplier, so they outrank waste or setup items with
            // equal minutes and confidence.
            items.Add(new OpportunityItem
            {
                Id = $"cycle-{b.MachineId}-{b.Program}",
                MachineId = b.MachineId,
                MachineName = b.MachineName,
                Category = "CYCLE_PERFORMANCE",
                Title = $"{b.MachineName}: Cycle performance",
                Summary = $"Current avg {Fmt(b.CurrentAverageSeconds)} vs best observed {Fmt(b.BestSeconds)} " +
                          $"({b.GapVsBestPercent:0.0}% slower). Program {b.Program}.",
                PotentialMinutesPerDay = minsDay,
                EstimatedUsdPerDay = est.EstimatedUsd,
                Confidence = b.Confidence,
                Provenance = DataProvenance.Estimated,
                Evidence = [
                    $"Samples={b.SampleCount} (CALCULATED from part-count cycles)",
                    $"Best={Fmt(b.BestSeconds)} Median={Fmt(b.MedianSeconds)} P90={Fmt(b.P90Seconds)}",
                    $"Provenance={b.Provenance}; $ impact={est.Label}",
                ],
                Recommendation = "Compare process/tooling/setup against best observed runs for this program.",
                RankScore = minsDay * ConfWeight(b.Confidence) * 1.2,
            });
        }

        foreach (var s in setups.Where(x => x.Flagged))
        {
            // Null minutes count as 0 and a negative difference is clamped, so a 50-minute setup
            // against a 35-minute average gives 15, while a faster setup gives 0.
            var gain = Math.Max(0, (s.CurrentSetupMinutes ?? 0) - (s.HistoricalAverageMinutes ?? 0));
            var est = ImpactCalculator.FromLostMinutes(gain, a);
            items.Add(new OpportunityItem
            {
                Id = $"setup-{s.MachineId}",
                MachineId = s.MachineId,
                MachineName = s.MachineName,
                Category = "SETUP",
                Title = $"{s.MachineName}: Setup performance",
                Summary = $"Current setup {s.CurrentSetupMinutes:0.0} min vs historical avg {s.HistoricalAverageMinutes:0.0} min (INFERRED from idle/setup patterns).",
                PotentialMinutesPerDay = gain,
                EstimatedUsdPerDay = est.EstimatedUsd,
                Confidence = s.Confidence,
                Provenance = DataProvenance.Inferred,
                Evidence = s.Evidence,
                Recommendation = "Confirm whether this interval was a true changeover before acting.",
                RankScore = gain * ConfWeight(s.Confidence),
            });
        }

        // OrderByDescending is a stable sort, so tied scores keep insertion order: waste, then
        // cycle, then setup items.
        return items.OrderByDescending(i => i.RankScore).ToList();
    }

    /// <summary>
    /// Low and any other level share the 0.4 weight, so a High item needs only 40% of a
    /// low-confidence item's minutes to tie with it.
    /// </summary>
    private static double ConfWeight(ConfidenceLevel c) => c switch
    {
        ConfidenceLevel.High => 1.0,
        ConfidenceLevel.Medium => 0.7,
        _ => 0.4,
    };

    /// <summary>
    /// Null prints a dash; 125 seconds prints 2:05, and an hour or more switches to the hours
    /// format, so 3725 prints 1:02:05.
    /// </summary>
    private static string Fmt(double? seconds) =>
        seconds is { } s ? TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : "—";

    /// <summary>
    /// Only underscores change, so a kind such as SETUP_LOSS becomes SETUP LOSS with its case kept.
    /// </summary>
    private static string Humanize(string kind) => kind.Replace('_', ' ');
}

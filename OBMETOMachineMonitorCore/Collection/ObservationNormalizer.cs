using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Collection;

public static class ObservationNormalizer
{
    /// <summary>Map DataItem type → current value (latest observation per type), plus helpers
    /// the engines expect (CONDITION collapse).</summary>
    public static Dictionary<string, string> ToTypeMap(IEnumerable<MtConnectObservation> observations)
    {
        // Keys are upper-cased below as well, so case variants of a type share one entry.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sequences = new Dictionary<string, long>();
        foreach (var o in observations)
        {
            var key = (o.Type ?? "").ToUpperInvariant();
            if (string.IsNullOrEmpty(key)) continue;
            // An entry is overwritten only when the new sequence parses as a number and is not
            // older than the one kept; otherwise the first value seen is kept.
            var hasSequence = long.TryParse(o.Sequence, out var sequence);
            if (!map.ContainsKey(key) || hasSequence && (!sequences.TryGetValue(key, out var kept) || sequence >= kept))
            {
                map[key] = o.Value;
                if (hasSequence) sequences[key] = sequence;
            }
            if (string.Equals(o.Category, "CONDITION", StringComparison.OrdinalIgnoreCase))
            {
                var v = (o.Value ?? "").ToUpperInvariant();
                // FAULT or UNAVAILABLE always wins; WARNING is set only when no severity exists
                // yet, so it never downgrades a FAULT. A later condition type with the same name
                // still overwrites its own entry above.
                if (v is "FAULT" or "UNAVAILABLE") map["CONDITION_SEVERITY"] = "FAULT";
                else if (v == "WARNING" && !map.ContainsKey("CONDITION_SEVERITY")) map["CONDITION_SEVERITY"] = "WARNING";
            }
        }
        return map;
    }
}

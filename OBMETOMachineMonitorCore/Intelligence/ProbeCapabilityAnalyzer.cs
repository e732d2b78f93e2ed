/*
 * Builds an ordered list of findings about one MTConnect endpoint from its probe metadata and,
 * when given, a /current snapshot. Analyze reads only the first device, reduces its DataItem types
 * to an upper-case set, and checks that set against two fixed lists to report what OEE tracking
 * can rely on. A failed probe returns a single finding at once. Otherwise findings follow a fixed
 * order: device, critical types, helpful types, conditions gap, quality caveat, live sample, next
 * steps, with the conditional ones left out when they do not apply.
 */
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Intelligence;

/// <summary>
/// Turns probe (and optionally /current) facts into an ordered analyst report.
/// Uses only observed DataItems — never invents PART_COUNT, standards, or quality splits.
/// </summary>
public sealed class ProbeCapabilityAnalyzer
{
    /// <summary>
    /// Types needed for state and count tracking; both the presence check and the /current filter
    /// use this list, and its length is the denominator in the summary.
    /// </summary>
    private static readonly string[] OeeCriticalTypes =
    {
        "AVAILABILITY",
        "EXECUTION",
        "CONTROLLER_MODE",
        "EMERGENCY_STOP",
        "PROGRAM",
        "PART_COUNT"
    };

    /// <summary>
    /// Optional types that are only reported as present or not declared; they never change the
    /// summary.
    /// </summary>
    private static readonly string[] OeeHelpfulTypes =
    {
        "PATH_FEEDRATE",
        "ROTARY_VELOCITY",
        "PATH_FEEDRATE_OVERRIDE",
        "ROTARY_VELOCITY_OVERRIDE",
        "TOOL_NUMBER",
        "FUNCTIONAL_MODE"
    };

    public InsightReport Analyze(MtConnectProbeResult probe, MtConnectCurrentResult? current = null)
    {
        var insights = new List<Insight>();
        // Any further devices in the probe are ignored.
        var device = probe.Devices.FirstOrDefault();
        // Upper-casing plus the case-insensitive comparer makes 'execution' and 'EXECUTION' count
        // as one type; empty types are dropped.
        var types = new HashSet<string>(
            (device?.DataItems ?? Array.Empty<MtConnectDataItem>())
            .Select(d => d.Type.ToUpperInvariant())
            .Where(t => !string.IsNullOrEmpty(t)),
            StringComparer.OrdinalIgnoreCase);

        // On failure nothing about the device is reported: the result carries the endpoint, a
        // fixed summary and one finding with the probe's error, and DeviceName stays unset.
        if (!probe.Success)
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Detect,
                Title = "Probe failed",
                Message = probe.Error ?? "Could not read MTConnect probe.",
                Evidence = new[] { $"Endpoint: {probe.Endpoint}" },
                Recommendation = "Confirm Agent HTTP port (often 5000), firewall rules, and that Mazak MTConnect is running."
            });
            return new InsightReport
            {
                Endpoint = probe.Endpoint,
                Summary = "No device metadata available.",
                Insights = insights
            };
        }

        insights.Add(new Insight
        {
            Kind = InsightKind.Detect,
            Title = "MTConnect device found",
            Message = $"Device '{device?.Name ?? "(unnamed)"}' exposes {device?.DataItems.Count ?? 0} DataItems.",
            Evidence = new[]
            {
                $"Manufacturer: {device?.Manufacturer ?? "not stated in probe"}",
                $"Model: {device?.Model ?? "not stated in probe"}",
                $"UUID: {device?.Uuid ?? "n/a"}",
                $"Agent instanceId: {probe.AgentInstanceId ?? "n/a"}"
            }
        });

        // Each list keeps the fixed array order, so every machine's report lists types the same
        // way; present and missing together cover all six types.
        var criticalPresent = OeeCriticalTypes.Where(types.Contains).ToList();
        var criticalMissing = OeeCriticalTypes.Where(t => !types.Contains(t)).ToList();
        var helpfulPresent = OeeHelpfulTypes.Where(types.Contains).ToList();
        var helpfulMissing = OeeHelpfulTypes.Where(t => !types.Contains(t)).ToList();

        insights.Add(new Insight
        {
            Kind = InsightKind.Explain,
            Title = "OEE-critical DataItems",
            Message = criticalMissing.Count == 0
                ? "All primary OEE-critical DataItem types are declared in probe."
                : $"{criticalMissing.Count} OEE-critical DataItem type(s) are not declared in probe.",
            Evidence = new[]
            {
                $"Present: {(criticalPresent.Count == 0 ? "(none)" : string.Join(", ", criticalPresent))}",
                $"Missing: {(criticalMissing.Count == 0 ? "(none)" : string.Join(", ", criticalMissing))}"
            },
            Recommendation = criticalMissing.Count == 0
                ? "Proceed to continuous /current or /sample collection for this machine."
                : "Utilization may still work from EXECUTION/AVAILABILITY if present; full OEE needs the missing tags or manual standards."
        });

        if (helpfulPresent.Count > 0 || helpfulMissing.Count > 0)
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.CapabilityGap,
                Title = "Helpful telemetry",
                Message = $"{helpfulPresent.Count} helpful types present; {helpfulMissing.Count} not declared.",
                Evidence = new[]
                {
                    $"Present: {(helpfulPresent.Count == 0 ? "(none)" : string.Join(", ", helpfulPresent))}",
                    $"Not declared: {(helpfulMissing.Count == 0 ? "(none)" : string.Join(", ", helpfulMissing))}"
                },
                Recommendation = "Missing helpful tags are common across builders — UI should show 'Not exposed' rather than fake zeros."
            });
        }

        // This looks at each DataItem's Category rather than its Type; the finding appears only
        // when none of them is CONDITION.
        if (!(device?.DataItems ?? Array.Empty<MtConnectDataItem>())
                .Any(d => string.Equals(d.Category, "CONDITION", StringComparison.OrdinalIgnoreCase)))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.CapabilityGap,
                Title = "Conditions / alarms",
                Message = "No CONDITION category DataItems found in probe.",
                Evidence = new[] { "Alarm detail may be limited until Conditions are exposed." },
                Recommendation = "Plan downtime classification from EXECUTION/E-STOP first; enrich with alarm text if Conditions appear later."
            });
        }

        // Added for every successful probe; only its single evidence line depends on whether
        // PART_COUNT is declared.
        insights.Add(new Insight
        {
            Kind = InsightKind.Recommend,
            Title = "Quality OEE cannot be assumed",
            Message = "PART_COUNT (if present) is not proof of good vs scrap parts.",
            Evidence = new[]
            {
                types.Contains("PART_COUNT")
                    ? "PART_COUNT is declared — total count only unless a scrap source is added."
                    : "PART_COUNT is not declared — production counts need another source."
            },
            Recommendation = "Keep Quality as N/A until scrap/good parts are entered or imported. Do not invent Quality %."
        });

        // A null or failed snapshot skips this finding entirely rather than reporting zero
        // observations.
        if (current?.Success == true)
        {
            // Keeps observations whose upper-cased type is OEE-critical, formats each as
            // Type=Value, drops exact duplicates and caps the list at 12 lines; if none match, one
            // explanatory line is shown instead.
            var sample = current.Observations
                .Where(o => o.Type != null && OeeCriticalTypes.Contains(o.Type.ToUpperInvariant()))
                .Select(o => $"{o.Type}={o.Value}")
                .Distinct()
                .Take(12)
                .ToList();
            insights.Add(new Insight
            {
                Kind = InsightKind.Measure,
                Title = "Current snapshot (observed values only)",
                Message = $"Agent returned {current.Observations.Count} observations.",
                Evidence = sample.Count > 0 ? sample : new[] { "No OEE-critical observations matched in /current (types may use different names)." },
                Recommendation = "Use these live values to validate state mapping before enabling continuous collection."
            });
        }

        // Added unconditionally as the last finding of a successful analysis.
        insights.Add(new Insight
        {
            Kind = InsightKind.Recommend,
            Title = "Next steps",
            Message = "Approve this endpoint only after reviewing DataItems.",
            Evidence = new[]
            {
                "OBMETO Machine Monitor is read-only (HTTP GET).",
                "AI/insights never send commands to CNCs.",
                "Collection should start only after manual machine approval."
            },
            Recommendation = "Save probe/current XML, map DataItems, then enable Phase 1 collector for one machine."
        });

        // Example: device 'M1' with 40 DataItems and no PART_COUNT gives 'OEE-critical present 5/6
        // (missing PART_COUNT)' inside the summary.
        var summary = $"Device '{device?.Name ?? "unknown"}' at {probe.Endpoint}: {device?.DataItems.Count ?? 0} DataItems; " +
                      $"OEE-critical present {criticalPresent.Count}/{OeeCriticalTypes.Length}" +
                      (criticalMissing.Count > 0 ? $" (missing {string.Join(", ", criticalMissing)})" : " (complete set declared)") +
                      ". Quality OEE not assumed from CNC data alone.";

        // DeviceName is null when the probe succeeded but listed no device, while the summary then
        // says 'unknown'.
        return new InsightReport
        {
            Endpoint = probe.Endpoint,
            DeviceName = device?.Name,
            Summary = summary,
            Insights = insights
        };
    }
}

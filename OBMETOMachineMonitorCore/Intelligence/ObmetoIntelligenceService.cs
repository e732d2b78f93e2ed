/*
 * Gates rule-based machine and shop analysis behind the Intelligence license feature and can add a
 * language-model narrative on top. Probe analysis runs the capability analyzer. Shop analysis
 * builds a command center from the database through the OEE engine and the analytics orchestrator,
 * then adds a summary insight, missing-ideal-cycle insights and an open-alert insight. Both paths
 * end in MaybeEnrichAsync, so a disabled, empty or failing model client still leaves the
 * rule-based insights in the report. Without the feature, both paths return a single gated insight
 * instead.
 */
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Intelligence;

public interface IInsightEngine
{
    Task<InsightReport> AnalyzeProbeAsync(MtConnectProbeResult probe, MtConnectCurrentResult? current = null, CancellationToken ct = default);
}

public interface IObmetoIntelligenceService : IInsightEngine
{
    bool IsAvailable { get; }

    string StatusMessage { get; }

    Task<InsightReport> AnalyzeShopAsync(CancellationToken ct = default);
}

public sealed class ObmetoIntelligenceService : IObmetoIntelligenceService, IInsightEngine
{
    private readonly ILicenseService _license;
    private readonly ILlmClient _llm;
    /// <summary>
    /// This is optional; when it is null, AnalyzeShopAsync returns a report saying no database is
    /// attached rather than throwing.
    /// </summary>
    private readonly Data.MonitorDatabase? _db;
    private readonly ProbeCapabilityAnalyzer _analyzer = new();

    public ObmetoIntelligenceService(ILicenseService license, ILlmClient? llm = null, Data.MonitorDatabase? db = null)
    {
        _license = license;
        // Falling back to NoOpLlmClient keeps _llm non-null, so MaybeEnrichAsync needs no null
        // check; that client reports IsEnabled false, so reports pass through unchanged.
        _llm = llm ?? new NoOpLlmClient();
        _db = db;
    }

    public ILlmClient Llm => _llm;

    public bool IsAvailable => _license.HasFeature(LicenseFeatures.Intelligence);

    /// <summary>
    /// The license check comes first, so an unlicensed install reads as locked whatever HasFeature
    /// returns. A licensed install shows the model provider when the feature is present and "not
    /// included" when it is absent.
    /// </summary>
    public string StatusMessage =>
        !_license.IsLicensed ? "Intelligence locked — activate a Pro license." :
        IsAvailable ? $"Intelligence ready · {_llm.ProviderName}" :
        "Intelligence not included in this edition.";

    public async Task<InsightReport> AnalyzeProbeAsync(MtConnectProbeResult probe, MtConnectCurrentResult? current = null, CancellationToken ct = default)
    {
        // The gate runs before any analysis; the gated report names the probe's first device, or
        // no device when the probe lists none.
        if (!IsAvailable)
            return Gated(probe.Endpoint, probe.Devices.FirstOrDefault()?.Name);

        var report = _analyzer.Analyze(probe, current);
        return await MaybeEnrichAsync(report, ct).ConfigureAwait(false);
    }

    public async Task<InsightReport> AnalyzeShopAsync(CancellationToken ct = default)
    {
        if (!IsAvailable)
            return Gated("shop", null);
        // This check only runs after the license gate, so an unlicensed caller sees the gated
        // report even when no database is attached.
        if (_db == null)
            return new InsightReport { Endpoint = "shop", Summary = "Database not attached to intelligence service.", Insights = Array.Empty<Insight>() };

        // Mode is LIVE SHOP when at least one non-demo machine exists; an empty machine list or an
        // all-demo list gives DEMO.
        var hasLive = _db.GetMachines().Any(m => !m.IsDemo);
        var mode = hasLive ? "LIVE SHOP" : "DEMO";
        // A fresh engine and orchestrator are built on every call, both over the same database.
        var engine = new Engines.OeeEngine(_db);
        var orchestrator = new Analytics.AnalyticsOrchestrator(_db, engine);
        var cc = orchestrator.BuildCommandCenter(mode, hasLive);
        var report = orchestrator.ToInsightReport(cc);

        // The orchestrator's insights are copied into a mutable list so the command-center summary
        // can be placed first. ShopOee uses the P1 format, so 0.734 prints as a percentage with
        // one decimal, about 73.4.
        var insights = report.Insights.ToList();
        insights.Insert(0, new Insight
        {
            Kind = InsightKind.Detect,
            Title = "Command center summary",
            Message =
                $"Mode={cc.Mode}. Running={cc.Running} Idle={cc.Idle} Down={cc.Down} Alarm={cc.Alarm}. " +
                $"Shop OEE={cc.ShopOee:P1}. Recoverable≈{cc.TodayRecoverableMinutes:0.0} min/day (ESTIMATED from ranked opportunities).",
            Evidence = new[]
            {
                $"Scorecards={cc.Scorecards.Count}",
                $"Opportunities={cc.TopOpportunities.Count}",
                $"Data quality flags={cc.DataQuality.Count}"
            },
            Recommendation = "Open SHOP FLOOR for ranked opportunities and machine scorecards."
        });

        // Enabled machines whose ideal cycle is missing, zero or negative each get a
        // capability-gap insight; only the first five are added.
        foreach (var m in _db.GetMachines().Where(x => x.Enabled && (x.IdealCycleSeconds == null || x.IdealCycleSeconds <= 0)).Take(5))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.CapabilityGap,
                Title = $"{m.Name}: ideal cycle not configured",
                Message = "Configured ideal cycle still helps classic OEE Performance when historical cycles are thin.",
                Evidence = new[] { "Optional CONFIGURED input — historical best-cycle benchmarks do not require it." },
                Recommendation = "Set Ideal Cycle Seconds if you want standard-vs-actual Performance."
            });
        }

        // The open-alerts insight is added only when this query returns at least one alert. Each
        // evidence line pairs an alert's severity with its message.
        var alerts = _db.GetAlerts(10, activeOnly: true);
        if (alerts.Count > 0)
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Measure,
                Title = "Open alerts",
                Message = $"{alerts.Count} unacknowledged alert(s).",
                Evidence = alerts.Select(a => $"{a.Severity}: {a.Message}").ToList(),
                Recommendation = "Acknowledge after shop response."
            });
        }

        // A new report is built because InsightReport is init-only. The summary becomes the
        // command center's loss banner, and the timestamp is taken from the command center rather
        // than from the current time.
        report = new InsightReport
        {
            Endpoint = "shop",
            Summary = cc.LossBanner,
            Insights = insights,
            GeneratedAt = cc.GeneratedAt
        };

        return await MaybeEnrichAsync(report, ct).ConfigureAwait(false);
    }

    private async Task<InsightReport> MaybeEnrichAsync(InsightReport report, CancellationToken ct)
    {
        // With a disabled client the report is returned as-is, so UsedLlm stays false.
        if (!_llm.IsEnabled)
            return report;

        try
        {
            // Clients that don't override AnalyzeAsync fall back to the interface default, which
            // forwards only the Summary text.
            var narrative = await _llm.AnalyzeAsync(report, ct).ConfigureAwait(false);
            // A null or blank reply means no enrichment rather than an error.
            if (string.IsNullOrWhiteSpace(narrative))
                return report;

            var withLlm = report.Insights.ToList();
            withLlm.Insert(0, new Insight
            {
                Kind = InsightKind.Recommend,
                Title = "AI-assisted explanation",
                Message = narrative,
                Evidence = new[]
                {
                    "AI-assisted explanation — derived only from structured analytics evidence supplied by OBMETO.",
                    $"Provider: {_llm.ProviderName}",
                    "Does not invent OEE, downtime, savings, machine state, or root causes."
                },
                Recommendation = "Use as investigation guidance only. Do not send commands to CNC machines. Verify on the shop floor.",
                Confidence = "AI narrative constrained to supplied evidence"
            });

            // The new summary is the narrative's first non-blank line, then " · ", then the
            // original summary; for example "DETECT — spindle idle" and banner B give "DETECT —
            // spindle idle · B".
            return new InsightReport
            {
                Endpoint = report.Endpoint,
                DeviceName = report.DeviceName,
                GeneratedAt = report.GeneratedAt,
                Insights = withLlm,
                Summary = FirstLine(narrative) + " · " + report.Summary,
                UsedLlm = true
            };
        }
        catch (Exception ex)
        {
            // Any exception lands here, cancellation through ct included. Its message is shown as
            // a leading Info insight, the rule-based insights follow unchanged, and UsedLlm is
            // false.
            var withErr = report.Insights.ToList();
            withErr.Insert(0, new Insight
            {
                Kind = InsightKind.Info,
                Title = "AI provider unavailable — showing rule-based insights",
                Message = ex.Message,
                Evidence = new[] { "Offline Detect/Explain/Recommend/Measure results below are still valid." },
                Recommendation = "Check AI settings (endpoint, API key, model) on the OBMETO Insights tab."
            });
            return new InsightReport
            {
                Endpoint = report.Endpoint,
                DeviceName = report.DeviceName,
                GeneratedAt = report.GeneratedAt,
                Insights = withErr,
                Summary = report.Summary,
                UsedLlm = false
            };
        }
    }

    private static string FirstLine(string text)
    {
        // Carriage returns are removed, the text is split on newlines and the first non-blank line
        // is taken; if every line is blank, the whole text is used.
        var line = text.Replace("\r", "").Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? text;
        // A line longer than 160 characters is cut to 160 plus an ellipsis, so a 200-character
        // line becomes 161 characters.
        return line.Length > 160 ? line[..160] + "…" : line;
    }

    /// <summary>
    /// StatusMessage is read for both Summary and Message, so both carry the same lock reason.
    /// </summary>
    private InsightReport Gated(string endpoint, string? device) => new()
    {
        Endpoint = endpoint,
        DeviceName = device,
        Summary = StatusMessage,
        Insights = new[]
        {
            new Insight
            {
                Kind = InsightKind.Info,
                Title = "Feature gated",
                Message = StatusMessage,
                Recommendation = "Activate a Pro license with Intelligence feature.",
                Evidence = new[] { $"License feature required: {LicenseFeatures.Intelligence}" }
            }
        }
    };
}

/*
 * Sends insight reports to a chat-completions style HTTP endpoint, using settings stored as JSON
 * in the monitor database under one key. IsEnabled, ProviderName and AnalyzeAsync reload those
 * settings on every access, so a Save takes effect on the next call without rebuilding the client.
 * AnalyzeAsync turns a report into a prompt, posts it with a fixed system instruction and returns
 * the first choice's message text. It returns null when the client is disabled or the reply is
 * empty, and throws on a failure status so the caller can report it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using OBMETO.MachineMonitor.Core.Data;

namespace OBMETO.MachineMonitor.Core.Intelligence;

public sealed class AiSettings
{
    public string Provider { get; set; } = "OpenAI"; // OpenAI | Ollama | OpenAI-compatible
    public string Endpoint { get; set; } = "https://api.openai.com/v1/chat/completions";
    public string Model { get; set; } = "gpt-4o-mini";
    public string ApiKey { get; set; } = "";
    public bool Enabled { get; set; }
}

public sealed class OpenAiCompatibleLlmClient : ILlmClient
{
    /// <summary>
    /// One static client is shared by every instance, and each request times out after 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly MonitorDatabase _db;

    public OpenAiCompatibleLlmClient(MonitorDatabase db)
    {
        _db = db;
    }

    public AiSettings Load()
    {
        var json = _db.GetSetting("ai.settings");
        if (string.IsNullOrWhiteSpace(json)) return new AiSettings();
        // Unparseable or null JSON falls back to default settings instead of throwing, and those
        // defaults leave Enabled false.
        try { return JsonSerializer.Deserialize<AiSettings>(json) ?? new AiSettings(); }
        catch { return new AiSettings(); }
    }

    public void Save(AiSettings s)
    {
        _db.SetSetting("ai.settings", JsonSerializer.Serialize(s));
    }

    public bool IsEnabled
    {
        get
        {
            var s = Load();
            // Enabled also requires a non-blank endpoint and, unless the provider is Ollama
            // (compared case-insensitively), a non-blank API key.
            return s.Enabled && !string.IsNullOrWhiteSpace(s.Endpoint) && (s.Provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(s.ApiKey));
        }
    }

    public string ProviderName
    {
        get
        {
            var s = Load();
            // Settings are loaded here and again inside IsEnabled, so each access reads the
            // database twice.
            return IsEnabled ? $"{s.Provider} · {s.Model}" : "Offline rules (AI not configured)";
        }
    }

    public async Task<string?> EnrichSummaryAsync(string factualSummary, CancellationToken ct = default)
    {
        // Plain text is wrapped in a report with no insights, so both entry points share one
        // request path.
        var report = new InsightReport { Endpoint = "shop", Summary = factualSummary, Insights = Array.Empty<Insight>() };
        return await AnalyzeAsync(report, ct).ConfigureAwait(false);
    }

    public async Task<string?> AnalyzeAsync(InsightReport factualReport, CancellationToken ct = default)
    {
        if (!IsEnabled)
            return null;

        var s = Load();
        var sb = new StringBuilder();
        sb.AppendLine("FACTUAL SHOP SUMMARY:");
        sb.AppendLine(factualReport.Summary);
        sb.AppendLine();
        sb.AppendLine("EVIDENCE-BASED INSIGHTS (do not contradict or invent beyond these):");
        foreach (var ins in factualReport.Insights)
        {
            sb.AppendLine($"- [{ins.Kind}] {ins.Title}: {ins.Message}");
            if (!string.IsNullOrWhiteSpace(ins.Recommendation))
                sb.AppendLine($"  Recommendation: {ins.Recommendation}");
            // At most six evidence lines per insight are added to the prompt.
            foreach (var e in ins.Evidence.Take(6))
                sb.AppendLine($"  Evidence: {e}");
        }

        const string system = """
You are OBMETO Machine Monitor AI for a CNC machine shop.
You ONLY interpret the provided evidence from MTConnect / local history.
Rules:
- Do NOT invent alarms, root causes, part numbers, or metrics not in the evidence.
- Do NOT claim Quality OEE if scrap data is not present.
- Structure the reply as:
  1) DETECT — what is happening
  2) EXPLAIN — what the data supports (and what it does not prove)
  3) RECOMMEND — practical next shop-floor actions
  4) MEASURE — how to know if it improved
- Keep it concise (under 350 words). Plain text, no markdown tables.
- This is advisory only; the app is read-only and cannot control CNCs.
""";

        // The request body uses the chat-completions shape: the model, a temperature of 0.2, and a
        // system message followed by a user message.
        var body = new
        {
            model = s.Model,
            temperature = 0.2,
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = sb.ToString() }
            }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, s.Endpoint);
        // The bearer header is sent only when a key is set, which matches IsEnabled allowing a
        // blank key for Ollama.
        if (!string.IsNullOrWhiteSpace(s.ApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.ApiKey);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is read before the status check, so the first 400 characters of the error text
        // can go into the exception message.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"AI provider error {(int)resp.StatusCode}: {Trim(raw, 400)}");

        // The reply must contain choices[0].message.content; a differently shaped body throws
        // here, and MaybeEnrichAsync turns that into an error insight.
        using var doc = JsonDocument.Parse(raw);
        var text = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// The string is cut to n characters and gets an ellipsis only when it is longer than n.
    /// </summary>
    private static string Trim(string s, int n) => s.Length <= n ? s : s[..n] + "…";
}

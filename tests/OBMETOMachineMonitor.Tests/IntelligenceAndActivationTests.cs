/*
 * Tests cover five areas: the chat-completions client, the licence gate on shop analysis, the
 * diagnostics text report, online licence activation and MTConnect probe capability analysis.
 * Tests that need an HTTP peer start a Python script from the stubs folder on a free loopback
 * port. They stop it in a finally block so the process is ended even when an assertion fails. Each
 * test creates its own database and licence directory under temp paths, so no state carries
 * between tests. The static Facts report is only read.
 */
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Intelligence;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.MtConnect;
using OBMETO.MachineMonitor.Core.Support;

namespace OBMETO.MachineMonitor.Tests;

public class IntelligenceAndActivationTests
{
    /// <summary>
    /// Fixed input for analysis. Its two insight titles and its summary are echoed back by the chat
    /// script, so editing them means editing the strings the first chat test expects.
    /// </summary>
    private static readonly InsightReport Facts = new()
    {
        Endpoint = "shop", Summary = "2 machines idle since 06:00.",
        Insights = new[]
        {
            new Insight { Kind = InsightKind.Detect, Title = "Long idle on VMC-1", Message = "95 min idle." },
            new Insight { Kind = InsightKind.Measure, Title = "Open alerts", Message = "3 unacknowledged alert(s)." },
        },
    };

    /// <summary>
    /// Builds enabled settings for a chat-completions path on the given loopback port. A caller can
    /// pass a blank model to make the script answer with an error.
    /// </summary>
    private static AiSettings Ai(int port, string model = "local-model") => new()
    {
        Provider = "OpenAI-compatible", Endpoint = $"http://127.0.0.1:{port}/v1/chat/completions", Model = model, ApiKey = "k", Enabled = true,
    };

    [Fact]
    public async Task Chat_client_sends_the_insights_and_returns_the_reply_built_from_them()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var llm = new OpenAiCompatibleLlmClient(db);
        var port = TestSupport.FreePort();
        // The port is passed both to TestSupport and as the script's own argument, so the script
        // listens where the client will send.
        var server = TestSupport.StartPython(port, "stubs/openai_chat.py", port.ToString());
        try
        {
            // Save persists the settings through the database, as the diagnostics test shows by
            // reading them back from there, and AnalyzeAsync then uses them.
            llm.Save(Ai(port));
            var text = await llm.AnalyzeAsync(Facts);
            // The script builds this reply from the request it received. The count 2 and the
            // titles joined by "; " prove the client sent both insights, and the next line proves
            // it sent the summary.
            Assert.Contains("DETECT — 2 insight(s) received: Long idle on VMC-1; Open alerts", text);
            Assert.Contains("EXPLAIN — summary supplied: 2 machines idle since 06:00.", text);

            // With a blank model the script answers 400. The client turns that status into an
            // InvalidOperationException whose message starts with the provider error and the code.
            llm.Save(Ai(port, model: ""));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => llm.AnalyzeAsync(Facts));
            Assert.StartsWith("AI provider error 400:", error.Message);
        }
        finally { TestSupport.Stop(server); }
    }

    [Fact]
    public async Task Chat_client_is_off_by_default_and_the_shop_analysis_stays_behind_the_licence()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var llm = new OpenAiCompatibleLlmClient(db);
        // Nothing listens on this port: a request would throw instead of returning null.
        var closed = TestSupport.FreePort();
        // Enabled is not set here, and the client reports disabled. AnalyzeAsync then returns null
        // without contacting the closed port, since a request there would throw.
        llm.Save(new AiSettings { Endpoint = Ai(closed).Endpoint, ApiKey = "k" });
        Assert.False(llm.IsEnabled);
        Assert.Null(await llm.AnalyzeAsync(Facts));

        // The client is now enabled, but the licence directory is new and holds no licence, so the
        // service must refuse before calling the client.
        llm.Save(Ai(closed));
        var intelligence = new ObmetoIntelligenceService(new LicenseService(TestSupport.TempPath("")), llm, db);
        var report = await intelligence.AnalyzeShopAsync();
        Assert.Equal("Intelligence locked — activate a Pro license.", report.Summary);
        Assert.Equal("Feature gated", Assert.Single(report.Insights).Title);
        // UsedLlm false confirms the gated path never reached the enabled client.
        Assert.False(report.UsedLlm);
    }

    [Fact]
    public void Support_report_shows_the_saved_ai_settings_but_never_the_api_key()
    {
        using var db = new MonitorDatabase(TestSupport.TempPath());
        var ai = Ai(TestSupport.FreePort(), model: "shop-model");
        ai.ApiKey = "key-that-stays-private";
        new OpenAiCompatibleLlmClient(db).Save(ai);
        var license = new LicenseService(TestSupport.TempPath(""));
        using var collector = new CollectorHost(db, license);

        var text = DiagnosticsExport.BuildTextReport(db, license, collector);
        // Carriage returns are stripped so the assertion holds whatever line ending the report
        // uses. The three keys must appear consecutively, in this order.
        Assert.Contains($"ai.base_url={ai.Endpoint}\nai.model=shop-model\nai.enabled=True", text.Replace("\r", ""));
        // The key value must not appear anywhere in the report, not only on the AI lines.
        Assert.DoesNotContain("key-that-stays-private", text);
    }

    [Fact]
    public async Task Refused_online_activation_offers_the_store_and_leaves_the_install_unlicensed()
    {
        var port = TestSupport.FreePort();
        var server = TestSupport.StartPython(port, "stubs/license_server.py", port.ToString());
        try
        {
            var license = new LicenseService(TestSupport.TempPath(""));
            // Points the client at the activation path of the licence script started above.
            var client = new OnlineLicenseClient($"http://127.0.0.1:{port}/functions/v1/activate-license");
            var r = await client.ActivateAndApplyAsync(license, "claim-123");
            Assert.False(r.Ok);
            Assert.Equal(OnlineActivationCode.NotFound, r.Code);
            // A not-found refusal still asks the UI to offer the store. No licence object is
            // returned, and no licence file is written.
            Assert.True(r.OfferOpenStore);
            Assert.Null(r.License);
            Assert.False(license.IsLicensed);
            Assert.False(File.Exists(license.LicenseStorePath));
        }
        finally { TestSupport.Stop(server); }
    }

    [Fact]
    public async Task Unreachable_server_is_a_network_error_and_a_blank_claim_sends_nothing()
    {
        var license = new LicenseService(TestSupport.TempPath(""));
        // Nothing listens on this fresh free port, so the first call fails at the network level.
        var client = new OnlineLicenseClient($"http://127.0.0.1:{TestSupport.FreePort()}/activate");
        var down = await client.ActivateAndApplyAsync(license, "claim-123");
        Assert.Equal(OnlineActivationCode.NetworkError, down.Code);
        // Against the same closed port a request would be a NetworkError, so InvalidResponse shows none was made.
        var blank = await client.ActivateAndApplyAsync(license, "   ");
        Assert.Equal(OnlineActivationCode.InvalidResponse, blank.Code);
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public void Probe_analysis_reports_missing_oee_tags_and_the_observed_current_values()
    {
        // The probe declares three data items, of which only AVAILABILITY and EXECUTION are among
        // the six OEE-critical types checked in the summary.
        const string probe = """
            <MTConnectDevices xmlns="urn:mtconnect.org:MTConnectDevices:1.7"><Header instanceId="3" version="1.7.0" />
              <Devices><Device id="d1" name="Lathe-2" uuid="u-2"><DataItems>
                <DataItem id="avail" type="AVAILABILITY" category="EVENT" />
                <DataItem id="exec" type="EXECUTION" category="EVENT" />
                <DataItem id="feed" type="PATH_FEEDRATE" category="SAMPLE" />
              </DataItems></Device></Devices>
            </MTConnectDevices>
            """;
        // Values are given only for availability and execution. The feed-rate item has no
        // observation, so it must not appear in the snapshot.
        const string current = """
            <MTConnectStreams xmlns="urn:mtconnect.org:MTConnectStreams:1.7"><Header nextSequence="5" />
              <Streams><DeviceStream name="Lathe-2"><ComponentStream component="Device"><Events>
                <Availability dataItemId="avail" sequence="1">AVAILABLE</Availability>
                <Execution dataItemId="exec" sequence="2">ACTIVE</Execution>
              </Events></ComponentStream></DeviceStream></Streams>
            </MTConnectStreams>
            """;
        var report = new ProbeCapabilityAnalyzer().Analyze(
            MtConnectXmlParser.ParseProbe("http://127.0.0.1:5000", probe),
            MtConnectXmlParser.ParseCurrent("http://127.0.0.1:5000", current));

        Assert.Equal("Lathe-2", report.DeviceName);
        // The summary counts 2 of 6 critical types present and lists the four missing ones in this
        // order.
        Assert.Contains("OEE-critical present 2/6 (missing CONTROLLER_MODE, EMERGENCY_STOP, PROGRAM, PART_COUNT)", report.Summary);
        var critical = report.Insights.Single(i => i.Title == "OEE-critical DataItems");
        Assert.Equal("Present: AVAILABILITY, EXECUTION", critical.Evidence[0]);
        // This insight is produced even though the probe declares no CONDITION data items.
        Assert.Contains(report.Insights, i => i.Title == "Conditions / alarms");
        var snapshot = report.Insights.Single(i => i.Kind == InsightKind.Measure);
        // The Measure insight lists TYPE=VALUE pairs only for observed items, in this order.
        Assert.Equal(new[] { "AVAILABILITY=AVAILABLE", "EXECUTION=ACTIVE" }, snapshot.Evidence);

        // Analyze is called with a probe result alone. The unparseable probe yields a single
        // "Probe failed" insight and nothing else.
        var failed = new ProbeCapabilityAnalyzer().Analyze(MtConnectXmlParser.ParseProbe("e", "<html>"));
        Assert.Equal("Probe failed", Assert.Single(failed.Insights).Title);
    }
}

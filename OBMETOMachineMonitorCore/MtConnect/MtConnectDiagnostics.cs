/*
 * Turns a host, port and path (or a full URL) into an MTConnect endpoint, probes it, reads its
 * current observations and packs the outcome into a diagnostic report. DiagnoseAsync builds the
 * URL with BuildEndpoint, checks that it parses as a Uri, then calls ProbeAsync and CurrentAsync
 * on one client. It stops early through Fail when the URL is invalid, the probe fails, or the
 * first device has no data items. The text of a probe error decides whether the host is reported
 * as reachable. A successful run adds the data age, up to twelve sample values and capability
 * notes taken from the device's data item types.
 */
using System.Linq;

namespace OBMETO.MachineMonitor.Core.MtConnect;

public static class MtConnectDiagnostics
{
    /// <summary>
    /// Guidance shared by the invalid-URL report, the failed-probe reports and the empty-device
    /// report when the probe did not succeed.
    /// </summary>
    private const string NoEndpointGuidance =
        "OBMETO could not connect to an MTConnect endpoint at the address provided.\nCheck:\n- IP address\n- Port\n- Path\n- Network connectivity\n- Firewall rules\n- MTConnect Agent availability\n- Machine-side configuration\nOBMETO does not modify CNC controller settings.";

    public static string BuildEndpoint(string hostOrUrl, int port, string? path)
    {
        hostOrUrl = hostOrUrl.Trim();
        path = (path ?? "").Trim();
        // An ordinal search for "://" decides whether the input is treated as a full URL or as a
        // bare host.
        if (hostOrUrl.Contains("://", StringComparison.Ordinal))
        {
            var baseUrl = hostOrUrl.TrimEnd('/');
            if (string.IsNullOrEmpty(path) || path == "/")
                return baseUrl;
            return baseUrl + (path.StartsWith('/') ? path.TrimEnd('/') : "/" + path.TrimEnd('/'));
        }

        var built = $"http://{hostOrUrl}:{port}";
        if (string.IsNullOrEmpty(path) || path == "/")
            return built;
        return built + (path.StartsWith('/') ? path.TrimEnd('/') : "/" + path.TrimEnd('/'));
    }

    public static async Task<MtConnectDiagnosticReport> DiagnoseAsync(
        string hostOrUrl, int port, string? path = null,
        string? localIpHint = null,
        CancellationToken ct = default)
    {
        var endpoint = BuildEndpoint(hostOrUrl, port, path);
        Uri uri;
        // The Uri constructor throws on malformed text, and that report carries no Host and leaves
        // reachability at its default.
        try { uri = new Uri(endpoint); }
        catch (Exception ex)
        {
            return new MtConnectDiagnosticReport
            {
                EndpointUrl = endpoint,
                Port        = port,
                LocalIpHint = localIpHint,
                Headline    = "No MTConnect Endpoint Found",
                Summary     = "Invalid endpoint URL.",
                Guidance    = NoEndpointGuidance,
                Error       = ex.Message,
            };
        }

        // One client with a 10-second timeout serves both requests and is disposed when the method
        // returns.
        using var client = new MtConnectClient(TimeSpan.FromSeconds(10));
        MtConnectProbeResult probe;
        try
        {
            probe = await client.ProbeAsync(endpoint, ct).ConfigureAwait(false);

            // A failed probe with an empty Error falls through to the device check, which then
            // reports through Fail with probeOk false.
            if (!probe.Success && !string.IsNullOrEmpty(probe.Error))
            {
                var err = probe.Error;
                // Error text is classified by substring; any other message is treated as a
                // reachable host without an MTConnect endpoint.
                if (err.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("No connection", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("could not be resolved", StringComparison.OrdinalIgnoreCase))
                {
                    return Fail(endpoint, uri, port, localIpHint, reachable: false, probeOk: false,
                        "No MTConnect Endpoint Found",
                        "Host not reachable on that IP/port.",
                        NoEndpointGuidance, err);
                }
                return Fail(endpoint, uri, port, localIpHint, reachable: true, probeOk: false,
                    "No MTConnect Endpoint Found",
                    "Host reachable but MTConnect endpoint not found.",
                    NoEndpointGuidance, err);
            }
        }
        catch (Exception ex)
        {
            // Any exception from ProbeAsync, including cancellation through ct, is reported as an
            // unreachable host.
            return Fail(endpoint, uri, port, localIpHint, reachable: false, probeOk: false,
                "No MTConnect Endpoint Found",
                "Host not reachable on that IP/port.",
                NoEndpointGuidance, ex.Message);
        }

        // Only the first device in the probe is examined.
        var device = probe.Devices.FirstOrDefault();
        if (device == null || device.DataItems.Count == 0)
        {
            return Fail(endpoint, uri, port, localIpHint, reachable: true, probeOk: probe.Success,
                probe.Success ? "MTConnect Endpoint Responded" : "No MTConnect Endpoint Found",
                probe.Success ? "MTConnect endpoint found but device returned no DataItems." : "Host reachable but MTConnect endpoint not found.",
                probe.Success
                    ? "The endpoint responded, but OBMETO could not identify a supported machine/device in the returned data.\nCheck the MTConnect configuration and available device/data items."
                    : NoEndpointGuidance, probe.Error);
        }

        MtConnectCurrentResult? current = null;
        string? currentError = null;
        // A failing /current call does not abort the diagnosis; its message is kept for the
        // report's Error.
        try { current = await client.CurrentAsync(endpoint, ct).ConfigureAwait(false); }
        catch (Exception ex) { currentError = ex.Message; }

        // Null and unparsable timestamps are dropped. DefaultIfEmpty yields
        // default(DateTimeOffset) when none remain, and the result is null only when current is
        // null.
        var newest = current?.Observations
            .Select(o => o.Timestamp)
            .Where(t => t != null)
            .Select(t => DateTimeOffset.TryParse(t, out var d) ? (DateTimeOffset?)d : null)
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .DefaultIfEmpty()
            .Max();

        // The default check stops an empty set from producing a huge age, and negative ages from
        // future timestamps clamp to zero. Example: newest 10:00:00Z at 10:06:00Z gives 360, which
        // makes the summary below report stale data.
        double? ageSec = newest.HasValue && newest.Value != default
            ? Math.Max(0, (DateTimeOffset.UtcNow - newest.Value.ToUniversalTime()).TotalSeconds)
            : null;

        // The first 12 observations are taken in their returned order, each labelled by Type, or
        // by DataItemId when Type is null.
        var samples = (current?.Observations ?? Array.Empty<MtConnectObservation>())
            .Take(12)
            .Select(o => $"{o.Type ?? o.DataItemId}: {o.Value}")
            .ToList();

        var capability = BuildCapabilityNotes(device, current);

        string summary;
        if (current != null && current.Success && current.Observations.Count > 0)
        {
            summary = ageSec is > 300
                ? $"Agent is reachable but sample data is stale ({ageSec:0}s old). Connection succeeded; {device.DataItems.Count} DataItems available."
                : $"Connection succeeded; {device.DataItems.Count} DataItems available.";
        }
        else
        {
            summary = $"MTConnect probe OK ({device.DataItems.Count} DataItems) but /current failed or returned no observations.";
            // An exception message from CurrentAsync takes precedence; otherwise the Error
            // reported by the current result is used.
            currentError ??= current?.Error;
        }

        var live = current != null && current.Success && current.Observations.Count > 0;
        // Port here comes from the parsed Uri, so a full URL without a port reports its scheme
        // default (80 for http) rather than the port argument.
        return new MtConnectDiagnosticReport
        {
            EndpointUrl = endpoint,
            Host = uri.Host,
            Port = uri.Port, LocalIpHint = localIpHint,
            HostReachable = true,
            ProbeOk = true,
            CurrentOk = current?.Success ?? false,
            Headline = live ? "MTConnect Connection Ready" : "MTConnect Endpoint Responded",
            Summary = summary,
            Guidance = live
                ? "OBMETO successfully reached the MTConnect endpoint and found machine data. Review the device details below, then Add Machine if this is the correct endpoint."
                : "The endpoint responded, but OBMETO could not identify a supported machine/device in the returned data.\nCheck the MTConnect configuration and available device/data items.",
            AgentName = probe.AgentInstanceId ?? probe.Version,
            DeviceName = device.Name,
            Manufacturer = device.Manufacturer,
            Model = device.Model,
            Uuid = device.Uuid,
            MtConnectVersion = probe.Version,
            DataItemCount = device.DataItems.Count,
            ObservationCount = current?.Observations.Count ?? 0,
            NextSequence = current?.NextSequence,
            NewestObservationUtc = newest,
            DataAgeSeconds = ageSec,
            SampleValues = samples,
            CapabilityNotes = capability,
            Error = currentError,
        };
    }

    private static MtConnectDiagnosticReport Fail(
        string endpoint, Uri uri, int port, string? localIp,
        bool reachable, bool probeOk,
        string headline, string summary, string guidance, string? error)
    {
        return new MtConnectDiagnosticReport
        {
            EndpointUrl = endpoint,
            Host = uri.Host,
            Port = uri.IsDefaultPort ? port : uri.Port,
            LocalIpHint = localIp,
            HostReachable = reachable,
            ProbeOk = probeOk,
            Headline = headline,
            Summary = summary,
            Guidance = guidance,
            Error = error,
        };
    }

    /// <summary>
    /// Produces ten capability lines followed by one line about live observations.
    /// </summary>
    private static List<string> BuildCapabilityNotes(MtConnectDeviceInfo device, MtConnectCurrentResult? current)
    {
        // Each data item contributes its Type, or its Id when Type is null, upper-cased; empty
        // strings are dropped before the case-insensitive set is built.
        var types = device.DataItems
            .Select(d => (d.Type ?? d.Id ?? "").ToUpperInvariant())
            .Where(t => t.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var notes = new List<string>
        {
            Cap("Machine state / EXECUTION", "EXECUTION", "CONTROLLERMODE"),
            Cap("Alarm / CONDITION", "CONDITION", "SYSTEM", "FAULT"),
            Cap("Part count", "PARTCOUNT", "PART_COUNT", "GOOD"),
            Cap("Program", "PROGRAM", "PROGRAMCOMMENT"),
            Cap("Feed", "PATHFEEDRATE", "FEEDRATE"),
            Cap("Spindle", "SPINDLESPEED", "ROTARYVELOCITY"),
            Cap("Overrides", "FEEDOVERRID", "SPINDLEOVERRID", "RAPIDOVERRID"),
            Cap("Load", "LOAD", "AXIALLOAD"),
            Cap("Events", "EVENT"),
            Cap("Samples", "SAMPLE"),
        };

        // Only Success is checked here, so a successful result with no observations reads
        // "AVAILABLE (0)".
        if (current == null || !current.Success)
            notes.Add("Live observations: UNKNOWN (/current not confirmed)");
        else
            notes.Add($"Live observations: AVAILABLE ({current.Observations.Count})");

        return notes;

        // A capability counts as available when any needle occurs as a substring of any collected
        // type, ignoring case; for example, a type "PARTCOUNT" turns on Part count.
        string Cap(string label, params string[] needles)
        {
            var found = needles.Any(n => types.Any(t => t.Contains(n, StringComparison.OrdinalIgnoreCase)));
            return $"{label}: {(found ? "AVAILABLE" : "NOT AVAILABLE")}";
        }
    }
}

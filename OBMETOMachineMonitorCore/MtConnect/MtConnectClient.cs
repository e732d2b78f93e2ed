using System.Net.Http;

namespace OBMETO.MachineMonitor.Core.MtConnect;

/// <summary>
/// Read-only HTTP client for an MTConnect agent: GET {endpoint}/probe and {endpoint}/current,
/// parsed by MtConnectXmlParser. Transport failures and non-success HTTP statuses come back as a
/// result with Success false and Error set; only the caller's own cancellation throws.
/// </summary>
public sealed class MtConnectClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    public MtConnectClient(TimeSpan timeout)
    {
        _timeout = timeout;
        _http = new HttpClient { Timeout = timeout };
    }

    public async Task<MtConnectProbeResult> ProbeAsync(string endpoint, CancellationToken ct)
    {
        var (xml, error) = await GetAsync(endpoint, "probe", ct).ConfigureAwait(false);
        return xml is null
            ? new MtConnectProbeResult { Endpoint = endpoint, Success = false, Error = error }
            : MtConnectXmlParser.ParseProbe(endpoint, xml);
    }

    public async Task<MtConnectCurrentResult> CurrentAsync(string endpoint, CancellationToken ct)
    {
        var (xml, error) = await GetAsync(endpoint, "current", ct).ConfigureAwait(false);
        return xml is null
            ? new MtConnectCurrentResult { Endpoint = endpoint, Success = false, Error = error }
            : MtConnectXmlParser.ParseCurrent(endpoint, xml);
    }

    /// <summary>
    /// The error text names the cause in the words MtConnectDiagnostics looks for ("timed out",
    /// "No connection", "could not be resolved"), since the socket's own wording differs by
    /// platform.
    /// </summary>
    private async Task<(string? Xml, string? Error)> GetAsync(string endpoint, string request, CancellationToken ct)
    {
        var url = endpoint.TrimEnd('/') + "/" + request;
        try
        {
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase}) from {url}");
            return (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, $"Request to {url} timed out after {_timeout.TotalSeconds:0.#} s.");
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return (null, $"Host could not be resolved: {ex.Message}");
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError)
        {
            return (null, $"No connection could be made: {ex.Message}");
        }
        catch (HttpRequestException ex)
        {
            return (null, ex.Message);
        }
    }

    public void Dispose() => _http.Dispose();
}

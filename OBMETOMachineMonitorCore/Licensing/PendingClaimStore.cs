/*
 * Keeps at most one pending claim token in a text file under local application data, from when it
 * arrives until it is exchanged for a license. Save overwrites the file, Peek reads it without
 * removing it, and Take reads it then deletes it. TryExtractClaim scans command-line arguments for
 * the token in several forms. TryParseProtocolUri and ParseQuery pull the token out of a
 * custom-scheme URI's query or path.
 */
using System.Collections;

namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>
/// Holds a claim token from obmeto-monitor:// until it is exchanged with the store for a signed license.
/// </summary>
public static class PendingClaimStore
{
    public static string StoreDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OBMETO", "MachineMonitor");

    public static string PendingPath => Path.Combine(StoreDirectory, "pending-claim.txt");

    public static void Save(string claimToken)
    {
        var t = claimToken.Trim();
        // Blank tokens are ignored, so they never overwrite a token that is already pending.
        if (string.IsNullOrEmpty(t))
            return;
        Directory.CreateDirectory(StoreDirectory);
        File.WriteAllText(PendingPath, t);
    }

    public static string? Peek()
    {
        try
        {
            if (!File.Exists(PendingPath))
                return null;
            var t = File.ReadAllText(PendingPath).Trim();
            // A missing, unreadable or whitespace-only file all give null.
            return string.IsNullOrEmpty(t) ? null : t;
        }
        catch
        {
            return null;
        }
    }

    public static string? Take()
    {
        var t = Peek();
        // The file is deleted even when Peek returned null. A failed delete is ignored, so the
        // same token can be returned again later.
        try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
        return t;
    }

    /// <summary>Extract claim from CLI args (obmeto-monitor:// URI or bare hex claim).</summary>
    public static bool TryExtractClaim(IEnumerable<string> args, out string claim)
    {
        claim = "";
        // Whitespace and surrounding quotes are stripped and empty arguments are dropped. The
        // first argument that matches any form wins.
        var list = args.Select(a => a.Trim().Trim('"')).Where(a => a.Length > 0).ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var a = list[i];
            if (a.StartsWith("obmeto-monitor:", StringComparison.OrdinalIgnoreCase))
            {
                if (TryParseProtocolUri(a, out claim))
                    return true;
                // A scheme argument that fails to parse is skipped, not tested as bare hex.
                continue;
            }
            if (a.StartsWith("--claim=", StringComparison.OrdinalIgnoreCase))
            {
                claim = a["--claim=".Length..].Trim();
                if (claim.Length > 0) return true;
            }
            // A trailing /activate with nothing after it is ignored.
            if ((a.Equals("/activate", StringComparison.OrdinalIgnoreCase) ||
                 a.Equals("--activate", StringComparison.OrdinalIgnoreCase)) &&
                i + 1 < list.Count)
            {
                claim = list[i + 1];
                if (claim.Length > 0) return true;
            }
            // A bare hex token must be 32 to 128 characters long, for example a 64-character hex
            // string.
            if (a.Length >= 32 && a.Length <= 128 && a.All(c => Uri.IsHexDigit(c)))
            {
                claim = a;
                return true;
            }
        }
        return false;
    }

    public static bool TryParseProtocolUri(string uri, out string claim)
    {
        claim = "";
        try
        {
            var u = uri.Trim();
            // A value with one slash or none after the colon is rewritten to the two-slash form,
            // so the first segment becomes the host.
            if (u.StartsWith("obmeto-monitor:", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("obmeto-monitor://", StringComparison.OrdinalIgnoreCase))
                u = "obmeto-monitor://" + u["obmeto-monitor:".Length..].TrimStart('/');
            if (!Uri.TryCreate(u, UriKind.Absolute, out var parsed))
                return false;
            if (!parsed.Scheme.Equals("obmeto-monitor", StringComparison.OrdinalIgnoreCase))
                return false;
            var q = ParseQuery(parsed.Query);
            // A query key of claim or claimtoken is taken first, matched ignoring case.
            if (q.TryGetValue("claim", out var c) || q.TryGetValue("claimtoken", out c))
            {
                claim = Uri.UnescapeDataString(c).Trim();
                if (claim.Length > 0) return true;
            }
            // The host joins the path. For example, with host activate and path /ABC, trimmed
            // becomes activate/ABC and the claim is ABC.
            var path = parsed.Host + parsed.AbsolutePath;
            var trimmed = path.Trim('/');
            if (trimmed.StartsWith("activate/", StringComparison.OrdinalIgnoreCase))
            {
                claim = Uri.UnescapeDataString(trimmed["activate/".Length..]).Trim();
                return claim.Length > 0;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
            return d;
        // A leading ? is dropped. Parts without = or with an empty key, such as =x, are skipped,
        // and a repeated key keeps its last value.
        var q = query.StartsWith('?') ? query[1..] : query;
        foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var k = Uri.UnescapeDataString(part[..eq]);
            var v = Uri.UnescapeDataString(part[(eq + 1)..]);
            d[k] = v;
        }
        return d;
    }
}

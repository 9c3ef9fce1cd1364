/*
 * Builds a case-insensitive host-to-pattern map from a config string, and Apply uses such a map to
 * replace a URL's host with its pattern.
 */
namespace IncidentReporter.DAL.Helpers;

/// <summary>
/// Portal:SubdomainHostPatterns = "host=pattern;host=pattern", e.g.
/// "portal.example.com={subdomain}.example.com": a URL on a listed host gets the pattern as its host,
/// with {subdomain} replaced by the organisation's sub-domain.
/// </summary>
public static class SubDomainUrlHelper
{
    public static string Apply(string url, string subdomain, Dictionary<string, string> patterns)
    {
        // A blank sub-domain, a URL that is not absolute, or a host not in the map returns the URL
        // unchanged.
        if (string.IsNullOrWhiteSpace(subdomain) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !patterns.TryGetValue(uri.Host, out var pattern))
            return url;
        var at = url.IndexOf(uri.Host, StringComparison.OrdinalIgnoreCase);
        var host = pattern.Replace("{subdomain}", subdomain.Trim(), StringComparison.OrdinalIgnoreCase);
        return url[..at] + host + url[(at + uri.Host.Length)..];
    }

    public static Dictionary<string, string> ParseHostPatterns(string raw)
    {
        var patterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits on the first '=' only. An entry with an empty side is dropped, and a repeated
            // host keeps its last pattern.
            var parts = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
                patterns[parts[0]] = parts[1];
        }
        return patterns;
    }
}

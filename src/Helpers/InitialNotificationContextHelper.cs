/*
 * Gathers the per-organisation data needed for initial module notification emails. LoadAsync reads
 * the organisation record and subdomain through OrganisationRepo and takes the email footer from
 * the organisation's AdditionalSettings JSON. It parses the subdomain host patterns from
 * configuration and packs all of it into an InitialNotificationCommonContext. That context builds
 * portal links from configuration keys, while its static ReadCheck pulls a labelled value from
 * checks JSON.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

/// <summary>
/// Shared, organisation-scoped portal/footer lookup for initial module notification emails.
/// </summary>
public sealed class InitialNotificationCommonContext
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;
    /// <summary>
    /// Used only in the warning logged by PortalUrl.
    /// </summary>
    private readonly int _orgId;
    private readonly string _subdomain;
    private readonly Dictionary<string, string> _patterns;

    internal InitialNotificationCommonContext(
        IConfiguration configuration,
        ILogger logger,
        int orgId,
        string subdomain,
        string footer,
        Dictionary<string, string> patterns)
    {
        _configuration = configuration;
        _logger        = logger;
        _orgId         = orgId;
        _subdomain     = subdomain;
        _patterns      = patterns;
        EmailFooter    = footer;
    }

    public string EmailFooter { get; }

    /// <summary>Base portal URL for the organisation subdomain; log and return empty when <paramref name="key"/> is unset.</summary>
    public string PortalUrl(string key)
    {
        // A missing key is logged but not fatal: an empty base is still passed to
        // SubDomainUrlHelper.Apply. Trailing slashes are trimmed, so the result never ends in '/'.
        var raw = _configuration[key];
        if (string.IsNullOrWhiteSpace(raw))
            _logger.Warning(
                "{ConfigKey} is not configured for organisation {OrgId}; notification link will be incomplete",
                key,
                _orgId);

        return SubDomainUrlHelper.Apply(raw ?? string.Empty, _subdomain, _patterns).TrimEnd('/');
    }

    /// <summary>Reads a check value from merged module checks (next-state rules use these JSON fields).</summary>
    public static string ReadCheck(string? json, params string[] labels)
    {
        // Returns empty for blank text, for invalid JSON (the JsonException is swallowed) or for a
        // root that is not an object.
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        try
        {
            if (JToken.Parse(json) is not JObject checks)
                return string.Empty;

            foreach (var section in checks["Sections"] as JArray ?? new JArray())
            foreach (var check in section["Checks"] as JArray ?? new JArray())
            {
                var label = check["Check"]?.ToString();
                // Check order, not label order, decides which label wins. The first matching check
                // returns at once, even when both its DisplayValue and Value are empty, so the
                // top-level fallback is then not tried.
                if (labels.Any(x => string.Equals(x.Trim(), label?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    var value = FormatCheckValue(check["DisplayValue"]);
                    return string.IsNullOrWhiteSpace(value) ? FormatCheckValue(check["Value"]) : value;
                }
            }

            // Top-level fallback: property names are matched exactly, in label order, and the raw
            // token text is returned.
            foreach (var label in labels)
                if (checks[label] != null)
                    return checks[label]!.ToString();
        }
        catch (JsonException)
        {
        }

        return string.Empty;
    }

    private static string FormatCheckValue(JToken? value)
    {
        if (value == null || value.Type == JTokenType.Null)
            return string.Empty;

        if (value is JArray arr)
        {
            // Recursive and skips blanks, so [{"Name":"A"},{"label":"B"},null] gives A, B.
            return string.Join(", ", arr.Select(FormatCheckValue).Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        if (value is JObject obj)
        {
            // Uses the first present key among Name, name, Label, label, DisplayName and Text, and
            // otherwise the whole object as compact JSON.
            return obj["Name"]?.ToString() ?? obj["name"]?.ToString() ??
                   obj["Label"]?.ToString() ?? obj["label"]?.ToString() ??
                   obj["DisplayName"]?.ToString() ?? obj["Text"]?.ToString() ??
                   obj.ToString(Formatting.None);
        }

        return value.ToString();
    }
}

public sealed class InitialNotificationContextHelper : IInitialNotificationContextHelper
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly string _connectionString;

    public InitialNotificationContextHelper(IConfiguration configuration, ILogger logger)
    {
        _configuration    = configuration;
        _logger           = logger;
        // An unset DBConnection string becomes empty rather than null.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
    }

    public async Task<InitialNotificationCommonContext> LoadAsync(int orgId)
    {
        // A new repository is created on each call, and the two lookups run one after the other.
        var repo         = new OrganisationRepo(_connectionString);
        var organisation = await repo.GetOrgById(orgId).ConfigureAwait(false);
        var subdomain    = await repo.GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);

        // This default footer stays when the organisation is missing, its settings are blank or
        // invalid JSON, or emailFooter is absent or null.
        var footer = "TELMEVO Team";
        if (!string.IsNullOrWhiteSpace(organisation?.AdditionalSettings))
        {
            try
            {
                footer = JObject.Parse(organisation.AdditionalSettings)["emailFooter"]?.Value<string>()
                         ?? footer;
            }
            catch (JsonException ex)
            {
                _logger.Warning(ex, "Invalid email footer settings for organisation {OrgId}", orgId);
            }
        }

        // Host patterns are parsed on every load; an unset Portal:SubdomainHostPatterns is passed
        // as an empty string.
        return new InitialNotificationCommonContext(
            _configuration,
            _logger,
            orgId,
            subdomain,
            footer,
            SubDomainUrlHelper.ParseHostPatterns(_configuration["Portal:SubdomainHostPatterns"] ?? string.Empty));
    }
}

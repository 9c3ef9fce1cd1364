/*
 * Checks that an organisation, site, module and category exist for one of several record modules,
 * and generates per-organisation UIDs for new records in those modules. Each
 * Get...ValidationContextAsync method builds throwaway repositories from the supplied connection
 * string and resolves the pieces one by one. It stops at the first failed lookup and leaves a
 * message in the returned context. Most Generate...UidAsync methods read the organisation's
 * PageFlags JSON and pick that module's format options: an attribute list, a separator and
 * optional attributes. They turn each attribute into a text segment, then append a five-digit
 * serial one higher than the largest serial already used under the same prefix. Safety alert UIDs
 * use a fixed layout built from a fresh validation context, while work permit and last minute risk
 * assessment UIDs probe candidate serials until one is unused; apart from the injected logger,
 * nothing is kept between calls.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Repositories;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

/// <summary>
/// Provides helper methods for validating investigation-related operations,
/// including organisation UID generation and validation context creation.
/// </summary>
/// <param name="logger">The logger instance.</param>
public class ValidationHelper(ILogger logger) : IValidationHelper
{
    /// <summary>
    /// Start index passed to Substring on a four-digit year string, so only the year's last two
    /// digits go into the UID segment.
    /// </summary>
    private const int YearSuffixStart = 2;
    /// <summary>
    /// Generic text put into a context when a wrapped validation throws; the exception itself never
    /// reaches the message, and only the InspectionV2 and ActionTrackers wrappers also log it.
    /// </summary>
    private const string ValidationFailedMessage = "An error occurred during validation.";

    /// <summary>
    /// Builds the investigation validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<InvestigationValidationContext> GetInvestigationValidationContextAsync(
        int orgId,
        int? siteId,
        int? categoryId,
        string connectionString)
    {
        // The context starts as failed, so every early return below reports failure through
        // Message alone; IsSuccess becomes true only after all three lookups succeed.
        var context = new InvestigationValidationContext { IsSuccess = false };

        // The organisation is resolved first, so an unknown org ends validation before any site or
        // category query runs.
        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        // A null siteId is sent to the repository as 0 rather than being rejected here; whatever
        // the lookup returns, a null result ends validation with the site message. This lookup is
        // synchronous, unlike the organisation and category lookups.
        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        // The module id is looked up by the display name "Investigations" and is not checked here;
        // it goes straight into the category lookup, so a module that cannot be resolved shows up
        // only as whatever that lookup returns.
        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("Investigations");

        // The category is looked up by organisation, module and id, with a null categoryId sent as
        // 0, so the same id can resolve differently for different modules.
        var category = await new CategoryConfigurationsRepo(connectionString)
            .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
            .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "Investigation category not found.";
            return context;
        }

        // Organisation, Site, Category and ModuleId are filled only on this success path, so
        // callers must check IsSuccess before reading them; a failed context carries only Message.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the investigation unique identifier (UID) based on organisation format options.
    /// </summary>
    public async Task<string> GenerateInvestigationUidAsync(
        int orgId,
        InvestigationShortCodesDto shortCodes,
        string connectionString)
    {
        // The preferences row carries PageFlags, a JSON string that holds each module's UID format
        // options next to other page settings.
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId);

        // For investigations, missing preferences or blank PageFlags are an error raised as an
        // exception rather than reported through a context.
        if (organisationPreferences == null || string.IsNullOrWhiteSpace(organisationPreferences.PageFlags))
        {
            throw new InvalidOperationException("Organisation preferences or page flags not found.");
        }

        // PageFlags must be a JSON array of objects; with Newtonsoft, each object becomes a
        // dictionary whose nested objects arrive as JObject values, which the cast below relies
        // on.
        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first array entry that has this key wins and later duplicates are ignored; if the
        // JSON is the literal null, flags is null and the conditional access leads to the
        // exception below.
        var uidOptions = flags?
            .FirstOrDefault(p => p.ContainsKey("InvestigationsUIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("Investigation UID format options not found.");
        }

        // The as cast gives null when the value is an array, string or JSON null, so a wrongly
        // shaped option ends in the "Invalid investigation UID format." exception instead of a
        // cast error.
        var formatOptions = (uidOptions["InvestigationsUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject)
            ?.ToObject<InvestigationsUIDFormatOptions>();

        // An empty attribute list is rejected, so a UID always has configured segments before its
        // serial.
        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid investigation UID format.");
        }

        // The separator defaults to a slash, and a missing optional list becomes empty so Contains
        // can be called safely.
        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        // Attributes are handled in configured order, and that order becomes the order of segments
        // in the UID.
        foreach (var attr in formatOptions.Attributes)
        {
            // SiteShortCode is the only optional attribute acted on: when it is listed as optional
            // and the site code is null or empty, the whole segment is dropped instead of leaving
            // an empty one. Other attributes listed as optional go on to the switch unchanged.
            if (optionalAttrs.Contains(attr))
            {
                if (attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }
            }

            // There is no default branch, so an attribute name this switch does not know adds
            // nothing. The serial attribute is skipped here because the serial is appended after
            // the loop, at the end of the UID, wherever the attribute sits in the list.
            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    continue;
                case "INV_SSC":
                    parts.Add("INV");
                    break;
                case "OrganisationShortCode":
                    // A missing short code becomes an empty segment, so with separator "/" the
                    // parts INV, empty and CAT join to "INV//CAT".
                    parts.Add(shortCodes.OrganisationShortCode ?? string.Empty);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode ?? string.Empty);
                    break;
                case "CategoryShortCode":
                    parts.Add(shortCodes.CategoryShortCode ?? string.Empty);
                    break;
                case "CurrentYear":
                    // The year comes from UTC, so the segment follows the UTC calendar rather than
                    // the server's local time.
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
            }
        }

        // The UID without its serial; existing UIDs are matched against this prefix plus the
        // separator to find the serials already used.
        var basePrefix = string.Join(separator, parts);

        var repo = new InvestigationsRepo(connectionString);
        // All UIDs of the organisation are loaded and filtered in memory against the prefix.
        var existingUids = await repo.GetExistingInvestigationsUidsAsync(orgId);

        var serialNumbers = new List<int>();

        // Only UIDs whose text after the prefix and separator parses as a whole integer are
        // counted. With basePrefix "INV/ORG/SITE", "INV/ORG/SITE/00007" and "INV/ORG/SITE/00012"
        // give 7 and 12, while "INV/ORG/SITE/00003/A" fails to parse and is ignored. StartsWith
        // without a comparison argument is case-sensitive and uses the current culture.
        foreach (var uid in existingUids)
        {
            var expectedPrefix = basePrefix + separator;
            if (uid.StartsWith(expectedPrefix))
            {
                var suffix = uid.Substring(expectedPrefix.Length);
                if (int.TryParse(suffix, out var serial))
                {
                    serialNumbers.Add(serial);
                }
            }
        }

        // The next serial is the largest used plus one, so gaps left by removed records are not
        // reused; with no matches it starts at 1. In the example above, the next serial is 13 and
        // is written as "00013".
        const int defaultSerial = 1;
        var nextSerial = serialNumbers.Any()
            ? serialNumbers.Max() + 1
            : defaultSerial;

        // The D5 format pads to at least five digits; a serial above 99999 prints in full with
        // more digits.
        parts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Builds the safety alert validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<SafetyAlertValidationContext> GetSafetyAlertValidationContextAsync(
        int orgId,
        int? siteId,
        int? categoryId,
        string connectionString)
    {
        // Same three-step resolution as the investigation context, but the category is looked up
        // under the "Safety Alerts" module.
        var context = new SafetyAlertValidationContext { IsSuccess = false };

        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        // As with investigations, a null siteId goes to the repository as 0 and any null result
        // fails validation with the site message.
        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        // The module id comes from the "Safety Alerts" display name and is used unchecked in the
        // category lookup below.
        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("Safety Alerts");

        var category = await new CategoryConfigurationsRepo(connectionString)
            .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
            .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "Safety Alert category not found.";
            return context;
        }

        // Fields are set only once organisation, site and category have all resolved.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the safety alert unique identifier (UID) based on organisation format options.
    /// </summary>
    public async Task<string> GenerateSafetyAlertUidAsync(
        int orgId,
        int? siteId,
        int categoryId,
        string connectionString)
    {
        // Safety alert UIDs are built from freshly resolved entities rather than caller-supplied
        // short codes; a failed validation becomes an exception carrying the context message, or a
        // generic one when the message is null.
        var validationContext = await GetSafetyAlertValidationContextAsync(orgId, siteId, categoryId, connectionString)
            .ConfigureAwait(false);

        if (!validationContext.IsSuccess)
        {
            throw new InvalidOperationException(validationContext.Message ?? "Invalid Safety Alert UID context.");
        }

        // Short codes are uppercased and stripped of anything that is not a letter or digit, with
        // "ORG" and "SITE" used when a code is missing or nothing survives; for example "ab-12 x"
        // becomes "AB12X".
        var organisationShortCode = CleanUidPart(validationContext.Organisation?.OrganisationShortCode, "ORG");
        var siteShortCode = CleanUidPart(validationContext.Site?.SiteShortCode, "SITE");

        // The organisation's own name for the module decides the leading segment, so renaming the
        // module changes the prefix of later UIDs, for example "Safety Alerts" gives "SA".
        var customModuleName = new OsmoguardRepo(connectionString)
            .GetCustomNameForModuleByModuleName(orgId, "Safety Alerts");

        // The category segment is three letters taken from the category name, and the year is the
        // two-digit year of the current UTC date.
        var categoryCode = GenerateCategoryCode(validationContext.Category?.Name);
        var yearCode = DateTime.UtcNow.ToString("yy");
        var moduleCode = GetSafetyAlertShortCodePrefix(customModuleName);

        // The separator is always "/" here and the segment order is fixed: module, organisation,
        // site, category, year, for example "SA/O1/S2/CAT/" followed by the year; PageFlags plays
        // no part.
        var uidPrefix = string.Join("/", moduleCode, organisationShortCode, siteShortCode, categoryCode, yearCode);
        var existingUids = await new SafetyAlertsRepo(connectionString).GetExistingSafetyAlertUids(orgId)
            .ConfigureAwait(false);
        // Unlike the inline scans in the other generators, this helper matches prefixes without
        // regard to case.
        var serialNumber = GetNextUidSerial(existingUids, uidPrefix);

        // The serial is padded to five digits and added after a slash, matching how
        // GetNextUidSerial splits existing UIDs.
        return $"{uidPrefix}/{serialNumber:D5}";
    }

    /// <summary>
    /// Generates the safety alert category code by extracting up to three alphabetic characters from the category name.
    /// </summary>
    private static string GenerateCategoryCode(string? categoryName)
    {
        // A null or blank category name gives the general code "GEN".
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            return "GEN";
        }

        // The name is uppercased and split on spaces, hyphens, underscores and parentheses, and
        // only words made entirely of letters are kept, so words such as "ZONE2" or "A&B" are
        // dropped.
        var alphabeticWords = categoryName
            .ToUpperInvariant()
            .Split([' ', '-', '_', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.All(char.IsLetter))
            .ToList();

        // When no all-letter word is left, for example for the name "2024", the general code is
        // used.
        if (alphabeticWords.Count == 0)
        {
            return "GEN";
        }

        // The code is the first letter of each kept word: "Fire (Hot-Work) area" gives the words
        // FIRE, HOT, WORK and AREA, so the code is "FHWA" before being cut to three letters.
        var code = string.Concat(alphabeticWords.Select(x => x[0])).Trim();

        // The category code has 3 characters. Pad with X only if fewer than 3 letters found.
        while (code.Length < 3)
        {
            code += "X";
        }

        // Longer codes keep their first three letters, so "FHWA" becomes "FHW"; a single word such
        // as "Slip" is padded to "SXX" by the loop above.
        return code.Length >= 3 ? code[..3] : code;
    }

    /// <summary>
    /// Cleans a user-provided UID part by removing unsupported characters and falling back to a default value.
    /// </summary>
    private static string CleanUidPart(string? value, string fallbackValue)
    {
        // A missing or blank value falls back to the caller's default segment.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallbackValue;
        }

        // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so accented letters
        // survive the cleaning.
        var cleaned = new string(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // If every character was stripped, as with "--", the fallback is used so the UID never
        // gets an empty segment here.
        return string.IsNullOrWhiteSpace(cleaned) ? fallbackValue : cleaned;
    }

    /// <summary>
    /// Determines the next serial number by scanning existing UIDs with the same prefix.
    /// </summary>
    private static int GetNextUidSerial(List<string> existingUids, string prefix)
    {
        // A null or empty list means nothing has been issued yet, so numbering starts at 1.
        if (existingUids == null || existingUids.Count == 0)
        {
            return 1;
        }

        const int defaultSerial = 1;
        var serials = new List<int>();

        foreach (var uid in existingUids)
        {
            // Blank entries are skipped, and the slash added to the prefix stops a prefix ending
            // in "S2" from matching UIDs whose segment is "S20".
            if (string.IsNullOrWhiteSpace(uid) ||
                !uid.StartsWith($"{prefix}/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The range starts right after the prefix and its slash, so only the trailing text is
            // parsed; a further segment after the serial makes the parse fail and the UID is
            // ignored.
            var serialRaw = uid[(prefix.Length + 1)..];
            if (int.TryParse(serialRaw, out var serial))
            {
                serials.Add(serial);
            }
        }

        // The result is the largest parsed serial plus one, or 1 when no UID matched; gaps are not
        // reused.
        return serials.Count == 0 ? defaultSerial : serials.Max() + 1;
    }

    /// <summary>
    /// Gets the module shortcode prefix for safety alert UID generation from organisation custom module naming.
    /// </summary>
    private static string GetSafetyAlertShortCodePrefix(string? customModuleName)
    {
        // The prefix is built from the custom module name when that name yields letters.
        var prefixFromModuleName = GenerateSafetyAlertPrefixFromModuleName(customModuleName);

        // When the module name has no letters (e.g. "1 2 3"), fall back to "SA".
        return string.IsNullOrWhiteSpace(prefixFromModuleName) ? "SA" : prefixFromModuleName;
    }

    /// <summary>
    /// Builds a prefix from alphabetic words in the custom module name, e.g. Safety Alerts → SA.
    /// </summary>
    private static string GenerateSafetyAlertPrefixFromModuleName(string? customModuleName)
    {
        // A missing custom name gives an empty prefix, which makes the caller fall back to "SA".
        if (string.IsNullOrWhiteSpace(customModuleName))
        {
            return string.Empty;
        }

        // Words are split and filtered the same way as in GenerateCategoryCode, so words with
        // digits or symbols are ignored.
        var alphabeticWords = customModuleName
            .ToUpperInvariant()
            .Split([' ', '-', '_', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.All(char.IsLetter))
            .ToList();

        if (alphabeticWords.Count == 0)
        {
            return string.Empty;
        }

        // A single word gives its first two letters, for example "Alerts" gives "AL"; a one-letter
        // word gives just that letter.
        if (alphabeticWords.Count == 1)
        {
            return new string(alphabeticWords[0].Take(2).ToArray());
        }

        // Two or more words give the initials of the first two, so "Site Safety Alerts" gives "SS"
        // and any later words are ignored.
        return string.Concat(alphabeticWords.Take(2).Select(x => x[0]));
    }

    /// <summary>
    /// Builds the FIR validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<FirValidationContext> GetFirValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString)
    {
        // Same resolution as the investigation context, with the category looked up under the
        // "FIR" module.
        var context = new FirValidationContext { IsSuccess = false };

        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        // A null siteId is sent as 0, and a null result ends validation with the site message.
        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("FIR");

        var category = await new CategoryConfigurationsRepo(connectionString)
        .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
        .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "FIR category not found.";
            return context;
        }

        // Organisation, Site, Category and ModuleId are filled only on success; a failed context
        // carries only Message.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the FIR unique identifier (UID) based on organisation format options.
    /// </summary>
    public async Task<string> GenerateFirUidAsync(int orgId, FirShortCodesDto shortCodes, string connectionString)
    {
        // Preferences are required here; a missing row or blank PageFlags raises the exception
        // below.
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        if (organisationPreferences == null || string.IsNullOrWhiteSpace(organisationPreferences.PageFlags))
        {
            throw new InvalidOperationException("Organisation preferences or page flags not found.");
        }

        // PageFlags is read as an array of objects whose nested values come back as JObject
        // instances.
        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first entry that has the FIR key is used and later ones are ignored.
        var uidOptions = flags?.FirstOrDefault(p => p.ContainsKey("FirUidFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("FIR UID format options not found.");
        }

        // The type pattern yields null for anything that is not a JSON object, so such values hit
        // the "Invalid FIR UID format configuration." exception.
        var formatOptions = uidOptions["FirUidFormatOptions"]
            is Newtonsoft.Json.Linq.JObject formatJson
            ? formatJson.ToObject<FirUidFormatOptions>()
            : null;

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid FIR UID format configuration.");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        foreach (var uidPart in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is left out entirely rather than
            // adding an empty segment.
            if (optionalAttrs.Contains(uidPart) && uidPart == "SiteShortCode"
                && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // There is no default branch, so unknown attribute names add nothing; the serial
            // attribute is skipped because the serial is appended at the end after the scan.
            switch (uidPart)
            {
                case "FiveDigitSerialNumber":
                    continue;
                case "OrganisationShortCode":
                    parts.Add(shortCodes.OrganisationShortCode ?? string.Empty);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode ?? string.Empty);
                    break;
                case "CategoryShortCode":
                    parts.Add(shortCodes.CategoryShortCode ?? string.Empty);
                    break;
                case "CurrentYear":
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                // The FIR_SSC attribute adds the fixed text "FIR" at the configured position.
                case "FIR_SSC":
                    parts.Add("FIR");
                    break;
            }
        }

        // This prefix plus the separator is what existing FIR UIDs must start with for their
        // serials to count.
        var basePrefix = string.Join(separator, parts);

        var repo = new FirRepo(connectionString);
        var existingUids = await repo.GetExistingFirUids(orgId).ConfigureAwait(false);

        var serialNumbers = new List<int>();

        // Only suffixes that parse as whole integers are collected, so UIDs with extra text after
        // the serial are ignored.
        foreach (var uid in existingUids)
        {
            var expectedPrefix = basePrefix + separator;
            if (uid.StartsWith(expectedPrefix))
            {
                var suffix = uid.Substring(expectedPrefix.Length);
                if (int.TryParse(suffix, out var serial))
                {
                    serialNumbers.Add(serial);
                }
            }
        }

        // The next serial is the largest existing serial plus one, or 1 when none matched, padded
        // to five digits and joined as the last segment.
        const int defaultSerial = 1;
        var nextSerial = serialNumbers.Any()
            ? serialNumbers.Max() + 1
            : defaultSerial;

        parts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Builds the Breakdown Maintenance validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<BreakdownMaintenanceValidationContext> GetBreakdownMaintenanceValidationContextAsync(
        int orgId,
        int? siteId,
        int? categoryId,
        string connectionString)
    {
        // Same three-step resolution, with the category looked up under the "Breakdown
        // Maintenance" module.
        var context = new BreakdownMaintenanceValidationContext { IsSuccess = false };

        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("Breakdown Maintenance");

        var category = await new CategoryConfigurationsRepo(connectionString)
        .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
        .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "Breakdown Maintenance category not found.";
            return context;
        }

        // Fields are assigned only after all three lookups succeed.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the Breakdown Maintenance unique ID (UID) based on the organisation's UID format options.
    /// </summary>
    public async Task<string> GenerateBreakdownMaintenanceUidAsync(int orgId, BreakdownMaintenanceShortCodesDto shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first entry carrying the breakdown key supplies the options; later duplicates are
        // ignored.
        var breakdownUidOptions = flags
            .FirstOrDefault(p => p.ContainsKey("BreakdownMaintenanceUIDFormatOptions"));

        if (breakdownUidOptions == null)
        {
            throw new InvalidOperationException("Breakdown Maintenance UID format options not found");
        }

        // Breakdown options are read into the same InspectionUIDFormatOptions type used by the
        // inspection, pre startup review and LOTO generators.
        var formatOptions = (breakdownUidOptions["BreakdownMaintenanceUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject)
            ?.ToObject<InspectionUIDFormatOptions>();
        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid Breakdown Maintenance UID format.");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var uidParts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is dropped from the UID.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // The type short code segment is dropped whenever its value is null or empty, whether
            // or not it is listed as optional.
            if (attr == "BreakdownMaintenanceTypeShortCode" && string.IsNullOrEmpty(shortCodes.BreakdownMaintenanceTypeShortCode))
            {
                continue;
            }

            // Unlike the investigation and FIR generators, an attribute this switch does not know
            // raises an exception, so configuration typos fail loudly here.
            switch (attr)
            {
                // The serial attribute adds nothing at its configured position; the serial is
                // always appended as the last segment after the scan.
                case "FiveDigitSerialNumber":
                    // skip here
                    break;
                case "OrganisationShortCode":
                    // Short codes are added as they are; string.Join writes a null element as an
                    // empty string, so a null code becomes an empty segment.
                    uidParts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    uidParts.Add(shortCodes.SiteShortCode);
                    break;
                case "BreakdownMaintenanceTypeShortCode":
                    uidParts.Add(shortCodes.BreakdownMaintenanceTypeShortCode);
                    break;
                case "CurrentYear":
                    uidParts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                case "BDM_SSC":
                    uidParts.Add("BDM");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown attribute: {attr}");
            }
        }

        var basePrefix = string.Join(separator, uidParts);

        // This repository is built on a MySqlConnection created from the connection string rather
        // than on the string itself.
        var existingUids = await new BreakdownMaintenanceRepo(new MySql.Data.MySqlClient.MySqlConnection(connectionString))
            .GetExistingBreakdownMaintenanceUidsAsync(orgId)
            .ConfigureAwait(false);

        var usedNumbers = new List<int>();
        // A UID counts only if it starts with the prefix plus the separator and the rest parses as
        // an integer.
        foreach (var uid in existingUids)
        {
            if (uid.StartsWith(basePrefix + separator))
            {
                var suffix = uid.Substring((basePrefix + separator).Length);
                if (int.TryParse(suffix, out int val))
                {
                    usedNumbers.Add(val);
                }
            }
        }

        // The next serial is the maximum found plus one, or 1 when none matched, so gaps are not
        // reused.
        const int defaultSerial = 1;
        var nextSerial = usedNumbers.Any()
            ? usedNumbers.Max() + 1
            : defaultSerial;

        uidParts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, uidParts);
    }

    /// <summary>
    /// Builds the Quality Management V2 validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<QualityManagementValidationContext> GetQualityManagementValidationContextAsync(
        int orgId,
        int? siteId,
        int? categoryId,
        string connectionString)
    {
        // Same resolution pattern, with the category looked up under the "Quality Management"
        // module.
        var context = new QualityManagementValidationContext { IsSuccess = false };

        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("Quality Management");

        var category = await new CategoryConfigurationsRepo(connectionString)
            .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
            .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "Quality Management category not found.";
            return context;
        }

        // Fields are filled only after organisation, site and category all resolve.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the Quality Management V2 UID based on the organisation's UID format options.
    /// </summary>
    public async Task<string> GenerateQualityManagementUidAsync(int orgId, QualityManagementV2ShortCodesDto shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first PageFlags entry with the Quality Management V2 key supplies the options.
        var uidOptions = flags?.FirstOrDefault(p => p.ContainsKey("QualityManagementV2UIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("Quality Management UID format options not found");
        }

        // A value that is not a JSON object becomes null and is reported as an invalid format
        // below.
        var formatOptions = uidOptions["QualityManagementV2UIDFormatOptions"] is not Newtonsoft.Json.Linq.JObject formatOptionsObject
            ? null
            : formatOptionsObject.ToObject<QualityManagementV2UidFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid Quality Management UID format.");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var uidParts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is dropped entirely.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // Unknown attributes throw; the serial attribute adds nothing here because the serial
            // is appended after the scan.
            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    break;
                case "OrganisationShortCode":
                    uidParts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    uidParts.Add(shortCodes.SiteShortCode);
                    break;
                case "CategoryShortCode":
                    uidParts.Add(shortCodes.CategoryShortCode);
                    break;
                case "CurrentYear":
                    uidParts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                // The QUALITY_MANAGEMENT_V2_SSC attribute adds the fixed text "QM".
                case "QUALITY_MANAGEMENT_V2_SSC":
                    uidParts.Add("QM");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown Quality Management V2 UID attribute: {attr}.");
            }
        }

        var basePrefix = string.Join(separator, uidParts);

        // Existing UIDs are loaded through a repository built on a new MySqlConnection and
        // filtered in memory.
        var existingUids = await new QualityManagementV2Repo(new MySql.Data.MySqlClient.MySqlConnection(connectionString))
            .GetExistingQualityManagementV2Uids(orgId)
            .ConfigureAwait(false);

        var usedNumbers = new List<int>();
        foreach (var uid in existingUids)
        {
            if (uid.StartsWith(basePrefix + separator))
            {
                var suffix = uid.Substring((basePrefix + separator).Length);
                if (int.TryParse(suffix, out var val))
                {
                    usedNumbers.Add(val);
                }
            }
        }

        // The next serial is one above the largest parsed suffix, or 1 when none matched, appended
        // last with five-digit padding.
        const int defaultSerial = 1;
        var nextSerial = usedNumbers.Any()
            ? usedNumbers.Max() + 1
            : defaultSerial;

        uidParts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, uidParts);
    }

    /// <summary>
    /// Builds the Pre Startup Safety Review validation context by resolving organisation, site, and category.
    /// </summary>
    public async Task<PreStartupSafetyReviewValidationContext> GetPreStartupSafetyReviewValidationContextAsync(
        int orgId,
        int? siteId,
        int? categoryId,
        string connectionString)
    {
        // Same resolution pattern, with the category looked up under the "Pre Startup Safety
        // Review" module.
        var context = new PreStartupSafetyReviewValidationContext { IsSuccess = false };

        var organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId)
            .ConfigureAwait(false);

        if (organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        var site = new IncidentsRepo(connectionString)
            .GetLocationByOrgIdAndId(orgId, siteId ?? 0);

        if (site == null)
        {
            context.Message = "Site not found.";
            return context;
        }

        var moduleId = new OsmoguardRepo(connectionString)
            .GetAcmModuleIdByModuleName("Pre Startup Safety Review");

        var category = await new CategoryConfigurationsRepo(connectionString)
            .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0)
            .ConfigureAwait(false);

        if (category == null)
        {
            context.Message = "Pre Startup Safety Review category not found.";
            return context;
        }

        // Fields are set only on the success path.
        context.IsSuccess = true;
        context.Organisation = organisation;
        context.Site = site;
        context.Category = category;
        context.ModuleId = moduleId;

        return context;
    }

    /// <summary>
    /// Generates the Pre Startup Safety Review unique ID (UID) based on the organisation's UID format options.
    /// </summary>
    public async Task<string> GeneratePreStartupSafetyReviewUidAsync(int orgId, ShortCodeDTO shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first PageFlags entry with this key supplies the options, read into the shared
        // InspectionUIDFormatOptions type.
        var psrUidOptions = flags?.FirstOrDefault(p => p.ContainsKey("PreStartupSafetyReviewUIDFormatOptions"));

        if (psrUidOptions == null)
        {
            throw new InvalidOperationException($"PreStartupSafetyReviewUIDFormatOptions not found in page flags.");
        }

        // Both a non-object value and an empty attribute list end in the same exception message as
        // a missing key.
        var formatOptions = psrUidOptions["PreStartupSafetyReviewUIDFormatOptions"] is not Newtonsoft.Json.Linq.JObject formatOptionsObject
            ? null
            : formatOptionsObject.ToObject<InspectionUIDFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException($"PreStartupSafetyReviewUIDFormatOptions not found in page flags.");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is left out of the UID.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // Unknown attributes throw; the serial attribute contributes nothing here because the
            // serial goes at the end.
            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    break;
                case "OrganisationShortCode":
                    parts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode);
                    break;
                // The P_SSC attribute adds the single letter "P".
                case "P_SSC":
                    parts.Add("P");
                    break;
                case "CurrentYear":
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown UID attribute: {attr}");
            }
        }

        var basePrefix = string.Join(separator, parts);

        var existingUids = await new PreStartupSafetyReviewRepo(new MySql.Data.MySqlClient.MySqlConnection(connectionString))
            .GetExistingPreStartupSafetyReviewUids(orgId)
            .ConfigureAwait(false);

        // Suffixes that fail to parse count as 0 here instead of being dropped; because the result
        // is the maximum plus one, a list of only such entries still gives 1, the same as no
        // matches.
        var usedNumbers = existingUids
            .Where(uid => uid.StartsWith(basePrefix + separator))
            .Select(uid =>
            {
                var suffix = uid.Substring((basePrefix + separator).Length);
                return int.TryParse(suffix, out var val) ? val : 0;
            }).ToList();

        // For example, with matched suffixes "00002", "00009" and "X", the values are 2, 9 and 0,
        // so the next serial is 10, written as "00010".
        const int defaultSerial = 1;
        var nextSerial = usedNumbers.Any()
            ? usedNumbers.Max() + 1
            : defaultSerial;

        parts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Unlike the earlier context builders, this one rejects a non-positive orgId and an unresolved
    /// module before any entity lookup, treats the site as optional, requires a positive
    /// categoryId, and turns any exception into the generic validation message.
    /// </summary>
    public async Task<LotoDevicesValidationContext> GetLotoDevicesValidationContextAsync(
    int orgId, int? siteId, int? categoryId, string connectionString)
    {
        var context = new LotoDevicesValidationContext { IsSuccess = false };

        try
        {
            // A non-positive organisation id is rejected without touching the database.
            if (orgId <= 0)
            {
                context.Message = "Invalid Organisation ID.";
                return context;
            }

            var osmoguardRepo = new OsmoguardRepo(connectionString);
            // The module is looked up by the name "LotoDevices", written as one word, and a result
            // of zero or below counts as not found.
            var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("LotoDevices");

            if (moduleId <= 0)
            {
                context.Message = "Loto Devices module not found in ACM.";
                return context;
            }

            // ModuleId is stored before the organisation lookup, so a context that fails later can
            // still carry a module id.
            context.ModuleId = moduleId;

            context.Organisation = await new OrganisationRepo(connectionString)
                .GetOrgById(orgId).ConfigureAwait(false);
            if (context.Organisation == null)
            {
                context.Message = "Organisation not found.";
                return context;
            }

            // The site is looked up only for a positive siteId; a null or non-positive id leaves
            // Site null and does not stop validation.
            if (siteId is > 0)
            {
                context.Site = new IncidentsRepo(connectionString)
                    .GetLocationByOrgIdAndId(orgId, siteId.Value);

                if (context.Site == null)
                {
                    context.Message = "Site not found for the given organisation.";
                    return context;
                }
            }

            // The category is required: a null or non-positive categoryId fails through the else
            // branch, and a positive id that does not resolve fails with "Category not found.".
            if (categoryId is > 0)
            {
                var categoryRepo = new CategoryConfigurationsRepo(connectionString);
                context.Category = await categoryRepo
                    .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId.Value)
                    .ConfigureAwait(false);

                if (context.Category == null)
                {
                    context.Message = "Category not found.";
                    return context;
                }
            }
            else
            {
                context.Message = "Loto Devices requires a valid categoryId.";
                return context;
            }

            // IsSuccess is set only when every check above passed.
            context.IsSuccess = true;
        }
        catch (Exception)
        {
            // Any exception from the repositories ends here; IsSuccess stays false, and the
            // exception is neither logged nor rethrown.
            context.Message = ValidationFailedMessage;
        }

        return context;
    }

    public async Task<string> GenerateLotoDevicesUidAsync(int orgId, LotoDevicesShortCodesDto shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId).ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first PageFlags entry with the LOTO devices key supplies the options.
        var uidOptions = flags.FirstOrDefault(p => p.ContainsKey("LotoDevicesUIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("Loto Devices UID format options not found");
        }

        // Options are read into the shared InspectionUIDFormatOptions type; a non-object value
        // becomes null and fails validation below.
        var formatOptions = (uidOptions["LotoDevicesUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject)
            ?.ToObject<InspectionUIDFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid Loto Devices UID Format");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is dropped from the UID.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // The device type short code segment is dropped whenever it is null or empty, whether
            // or not it is optional.
            if (attr == "LotoDevicesTypeShortCode" && string.IsNullOrEmpty(shortCodes.LotoDevicesTypeShortCode))
            {
                continue;
            }

            // Unknown attributes throw, and the serial attribute is skipped so the serial can be
            // appended last.
            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    // skip here
                    break;
                case "OrganisationShortCode":
                    parts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode);
                    break;
                case "LotoDevicesTypeShortCode":
                    parts.Add(shortCodes.LotoDevicesTypeShortCode);
                    break;
                case "CurrentYear":
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                case "LotoDevices_SSC":
                    // The LotoDevices_SSC attribute adds the whole word "LotoDevices" rather than
                    // a short abbreviation.
                    parts.Add("LotoDevices");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown Loto Devices UID attribute: {attr}");
            }
        }

        var basePrefix = string.Join(separator, parts);

        // Unlike the breakdown and quality repositories, this one takes the connection string
        // directly.
        var lotoDevicesRepo = new LotoDevicesRepo(connectionString);
        var existingUids = await lotoDevicesRepo.GetExistingLotoDevicesUidsAsync(orgId)
            .ConfigureAwait(false);

        var usedSuffixes = new List<int>();

        // Only UIDs under the prefix whose remaining text parses as an integer add to the used
        // serials.
        foreach (var uid in existingUids)
        {
            if (uid.StartsWith(basePrefix + separator))
            {
                var remainder = uid.Substring((basePrefix + separator).Length);
                if (int.TryParse(remainder, out int suffix))
                {
                    usedSuffixes.Add(suffix);
                }
            }
        }

        // The next serial is the largest used plus one, or 1 when none matched, padded to five
        // digits.
        const int defaultSerial = 1;
        var nextSerial = usedSuffixes.Any()
            ? usedSuffixes.Max() + 1
            : defaultSerial;

        parts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Mirrors the LOTO devices context step for step, with the module name "LotoExecution" and its
    /// own failure messages.
    /// </summary>
    public async Task<LotoExecutionValidationContext> GetLotoExecutionValidationContextAsync(
    int orgId, int? siteId, int? categoryId, string connectionString)
    {
        var context = new LotoExecutionValidationContext { IsSuccess = false };

        try
        {
            // A non-positive organisation id fails before any repository is created.
            if (orgId <= 0)
            {
                context.Message = "Invalid Organisation ID.";
                return context;
            }

            var osmoguardRepo = new OsmoguardRepo(connectionString);
            // A module id of zero or below means the "LotoExecution" module is not configured, and
            // validation stops there.
            var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("LotoExecution");

            if (moduleId <= 0)
            {
                context.Message = "Loto Execution module not found in ACM.";
                return context;
            }

            context.ModuleId = moduleId;

            context.Organisation = await new OrganisationRepo(connectionString)
                .GetOrgById(orgId).ConfigureAwait(false);
            if (context.Organisation == null)
            {
                context.Message = "Organisation not found.";
                return context;
            }

            // The site is optional and is checked only when a positive siteId is given.
            if (siteId is > 0)
            {
                context.Site = new IncidentsRepo(connectionString)
                    .GetLocationByOrgIdAndId(orgId, siteId.Value);

                if (context.Site == null)
                {
                    context.Message = "Site not found for the given organisation.";
                    return context;
                }
            }

            // A positive categoryId that resolves is required for success.
            if (categoryId is > 0)
            {
                var categoryRepo = new CategoryConfigurationsRepo(connectionString);
                context.Category = await categoryRepo
                    .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId.Value)
                    .ConfigureAwait(false);

                if (context.Category == null)
                {
                    context.Message = "Category not found.";
                    return context;
                }
            }
            else
            {
                context.Message = "Loto Execution requires a valid categoryId.";
                return context;
            }

            context.IsSuccess = true;
        }
        catch (Exception)
        {
            context.Message = ValidationFailedMessage;
        }

        return context;
    }

    public async Task<string> GenerateLotoExecutionUidAsync(int orgId, LotoExecutionShortCodesDto shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId).ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first PageFlags entry with the LOTO execution key supplies the format options.
        var uidOptions = flags.FirstOrDefault(p => p.ContainsKey("LotoExecutionUIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("Loto Execution UID format options not found");
        }

        var formatOptions = (uidOptions["LotoExecutionUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject)
            ?.ToObject<InspectionUIDFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Invalid Loto Execution UID Format");
        }

        var separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is dropped.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // The execution type short code segment is dropped whenever it is empty, optional or
            // not.
            if (attr == "LotoExecutionTypeShortCode" && string.IsNullOrEmpty(shortCodes.LotoExecutionTypeShortCode))
            {
                continue;
            }

            // Unknown attributes throw; the serial attribute is skipped here and the serial is
            // appended as the last segment.
            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    // skip here
                    break;
                case "OrganisationShortCode":
                    parts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode);
                    break;
                case "LotoExecutionTypeShortCode":
                    parts.Add(shortCodes.LotoExecutionTypeShortCode);
                    break;
                case "CurrentYear":
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                // The LotoExecution_SSC attribute adds the full word "LotoExecution".
                case "LotoExecution_SSC":
                    parts.Add("LotoExecution");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown Loto Execution UID attribute: {attr}");
            }
        }

        var basePrefix = string.Join(separator, parts);

        var lotoExecutionRepo = new LotoExecutionRepo(connectionString);
        var existingUids = await lotoExecutionRepo.GetExistingLotoExecutionUidsAsync(orgId)
            .ConfigureAwait(false);

        var usedSuffixes = new List<int>();

        // The scan counts only integer suffixes under the prefix plus the separator; other UIDs
        // are ignored.
        foreach (var uid in existingUids)
        {
            if (uid.StartsWith(basePrefix + separator))
            {
                var remainder = uid.Substring((basePrefix + separator).Length);
                if (int.TryParse(remainder, out int suffix))
                {
                    usedSuffixes.Add(suffix);
                }
            }
        }

        // The next serial is the maximum plus one, or 1 when nothing matched.
        const int defaultSerial = 1;
        var nextSerial = usedSuffixes.Any()
            ? usedSuffixes.Max() + 1
            : defaultSerial;

        parts.Add(nextSerial.ToString("D5"));

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Performs the same checks as the LOTO contexts for the "Work Permit V2" module, but without a
    /// try/catch, so repository exceptions reach the caller instead of becoming the generic
    /// message.
    /// </summary>
    public async Task<WorkPermitV2ValidationContext> GetWorkPermitV2ValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString)
    {
        var context = new WorkPermitV2ValidationContext { IsSuccess = false };

        if (orgId <= 0)
        {
            context.Message = "Invalid Organisation ID.";
            return context;
        }

        var osmoguardRepo = new OsmoguardRepo(connectionString);
        var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("Work Permit V2");

        // A module id of zero or below stops validation before the organisation is looked up.
        if (moduleId <= 0)
        {
            context.Message = "WorkPermitV2 module not found in ACM.";
            return context;
        }

        context.ModuleId = moduleId;

        context.Organisation = await new OrganisationRepo(connectionString)
            .GetOrgById(orgId).ConfigureAwait(false);
        if (context.Organisation == null)
        {
            context.Message = "Organisation not found.";
            return context;
        }

        // The site is optional and is only checked when a positive id is supplied.
        if (siteId is > 0)
        {
            context.Site = new IncidentsRepo(connectionString)
                .GetLocationByOrgIdAndId(orgId, siteId.Value);

            if (context.Site == null)
            {
                context.Message = "Site not found for the given organisation.";
                return context;
            }
        }

        // A positive categoryId that resolves to a category is required.
        if (categoryId is > 0)
        {
            var categoryRepo = new CategoryConfigurationsRepo(connectionString);
            context.Category = await categoryRepo.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId.Value).ConfigureAwait(false);
            if (context.Category == null)
            {
                context.Message = "Category not found.";
                return context;
            }
        }
        else
        {
            context.Message = "WorkPermitV2 requires a valid primary categoryId.";
            return context;
        }

        context.IsSuccess = true;
        return context;
    }

    public async Task<string> GenerateWorkPermitV2UidAsync(int orgId, WorkPermitShortCodesDTO shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId).ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The options are read from the "WorkPermitUIDFormatOptions" key; the first entry that has
        // it wins.
        var uidOptions = flags?.FirstOrDefault(p => p.ContainsKey("WorkPermitUIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("Work Permit V2 UID format option missing");
        }

        var formatOptionsObj = uidOptions["WorkPermitUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject;
        WorkPermitUIDFormatOptions? formatOptions = formatOptionsObj?.ToObject<WorkPermitUIDFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("Work Permit V2 UID format option missing");
        }

        // Every attribute adds exactly one part, and OptionalAttributes is not consulted, so a
        // null short code becomes an empty segment when joined.
        var parts = new List<string>();
        foreach (var attr in formatOptions.Attributes)
        {
            // Attribute names must parse as WorkPermitUidAttribute names; Enum.TryParse also
            // accepts numeric strings, and a number that matches no case below reaches the default
            // branch and throws.
            if (!Enum.TryParse<WorkPermitUidAttribute>(attr, out var attrEnum))
            {
                throw new InvalidOperationException("Unknown WorkPermit UID attribute: " + attr);
            }

            switch (attrEnum)
            {
                case WorkPermitUidAttribute.OrganisationShortCode:
                    parts.Add(shortCodes.OrganisationShortCode);
                    break;
                case WorkPermitUidAttribute.SiteShortCode:
                    parts.Add(shortCodes.SiteShortCode);
                    break;
                case WorkPermitUidAttribute.WP_TYPE_SHORT_CODE:
                    parts.Add(shortCodes.WorkPermitTypeShortCode);
                    break;
                case WorkPermitUidAttribute.Year:
                    // Unlike the other generators, the year segment here keeps all four digits.
                    parts.Add(DateTime.UtcNow.Year.ToString());
                    break;
                case WorkPermitUidAttribute.WP_SSC:
                    parts.Add("WP");
                    break;
                // The serial attribute adds an empty placeholder so the serial can later be
                // written at its configured position.
                case WorkPermitUidAttribute.ThreeDigitSerialNumber:
                    parts.Add(string.Empty);
                    break;
                default:
                    throw new InvalidOperationException("Unknown WorkPermit UID attribute: " + attr);
            }
        }

        // The separator is read only after the parts are built, because the parts themselves do
        // not depend on it.
        var separator = formatOptions.Separator ?? "/";
        var combinedUid = string.Join(separator, parts);

        var workPermitRepo = new WorkPermitV2Repo(new MySql.Data.MySqlClient.MySqlConnection(connectionString));
        var existingUids = await workPermitRepo.GetExistingWorkPermitV2UidsAsync(orgId).ConfigureAwait(false);

        // Serial probing starts at 1 and moves upward, so the first unused number is taken and
        // gaps left by removed permits are reused.
        string finalUid = string.Empty;
        int serialNumber = 1;

        // The serial slot is the part at the position of ThreeDigitSerialNumber in the format's
        // attributes; the serial is written into that part and the parts are joined again. For
        // example, parts ["WP", "", "ORG"] become "WP/00001/ORG". The attribute is named
        // ThreeDigitSerialNumber, but the serial is padded to five digits.
        if (formatOptions.Attributes.Contains(WorkPermitUidAttribute.ThreeDigitSerialNumber.ToString()))
        {
            // Because every attribute added exactly one part, the attribute's index in the format
            // list is also the index of its placeholder in parts.
            var serialIndex = formatOptions.Attributes.IndexOf(WorkPermitUidAttribute.ThreeDigitSerialNumber.ToString());
            // Each attempt writes the next five-digit serial into the slot and rejoins the parts;
            // the loop stops at the first UID not found in the existing list.
            do
            {
                parts[serialIndex] = serialNumber.ToString("D5");
                finalUid = string.Join(separator, parts);
                serialNumber++;
            }
            while (existingUids.Contains(finalUid));
        }
        else
        {
            // Without a serial attribute, the bare UID is used if it is free; otherwise serials
            // are appended, so if "WP/O1" and "WP/O1/00001" both exist, the result is
            // "WP/O1/00002".
            finalUid = combinedUid;
            while (existingUids.Contains(finalUid))
            {
                finalUid = $"{combinedUid}{separator}{serialNumber:D5}";
                serialNumber++;
            }
        }

        return finalUid;
    }

    /// <summary>
    /// Like the LOTO contexts, but without the up-front check on orgId, so a non-positive id goes
    /// straight to the organisation lookup; exceptions become the generic message.
    /// </summary>
    public async Task<LastMinuteRiskAssessmentValidationContext> GetLastMinuteRiskAssessmentValidationContextAsync(
    int orgId, int? siteId, int? categoryId, string connectionString)
    {
        var context = new LastMinuteRiskAssessmentValidationContext();

        try
        {
            var osmoguardRepo = new OsmoguardRepo(connectionString);
            var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("Last Minute Risk Assessment");

            // A module id of zero or below ends validation before any other lookup.
            if (moduleId <= 0)
            {
                context.Message = "LastMinuteRiskAssessment module not found in ACM.";
                return context;
            }

            context.ModuleId = moduleId;

            context.Organisation = await new OrganisationRepo(connectionString)
                .GetOrgById(orgId).ConfigureAwait(false);
            if (context.Organisation == null)
            {
                context.Message = "Organisation not found.";
                return context;
            }

            // The site is optional and is validated only for a positive siteId.
            if (siteId is > 0)
            {
                context.Site = new IncidentsRepo(connectionString)
                    .GetLocationByOrgIdAndId(orgId, siteId.Value);

                if (context.Site == null)
                {
                    context.Message = "Site not found for the given organisation.";
                    return context;
                }
            }

            // The category is required and must resolve under the module found above.
            if (categoryId is > 0)
            {
                var categoryRepo = new CategoryConfigurationsRepo(connectionString);
                context.Category = await categoryRepo
                    .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId.Value)
                    .ConfigureAwait(false);

                if (context.Category == null)
                {
                    context.Message = "Category not found.";
                    return context;
                }
            }
            else
            {
                context.Message = "LastMinuteRiskAssessment requires a valid categoryId.";
                return context;
            }

            context.IsSuccess = true;
        }
        catch (Exception)
        {
            // Exceptions are replaced by the generic message and not logged.
            context.Message = ValidationFailedMessage;
        }

        return context;
    }

    public async Task<string> GenerateLastMinuteRiskAssessmentUidAsync(int orgId, LastMinuteRiskAssessmentShortCodesDto shortCodes, string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId).ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first PageFlags entry with the LMRA key supplies the options.
        var uidOptions = flags?.FirstOrDefault(p => p.ContainsKey("LastMinuteRiskAssessmentUIDFormatOptions"));

        if (uidOptions == null)
        {
            throw new InvalidOperationException("LastMinuteRiskAssessment UID format option missing");
        }

        var formatOptionsObj = uidOptions["LastMinuteRiskAssessmentUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject;
        LMRAUIDFormatOptions? formatOptions = formatOptionsObj?.ToObject<LMRAUIDFormatOptions>();

        if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
        {
            throw new InvalidOperationException("LastMinuteRiskAssessment UID format option missing");
        }

        string separator = formatOptions.Separator ?? "/";
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        // This first pass checks attribute names, throwing on unknown ones, and collects the parts
        // without a serial for the branch that has no serial attribute.
        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with an empty site code is dropped in both passes, so the
            // two builds stay in step.
            if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            switch (attr)
            {
                case "FiveDigitSerialNumber":
                    // skip
                    break;
                case "OrganisationShortCode":
                    parts.Add(shortCodes.OrganisationShortCode);
                    break;
                case "SiteShortCode":
                    parts.Add(shortCodes.SiteShortCode);
                    break;
                case "LastMinuteRiskAssessmentTypeShortCode":
                    parts.Add(shortCodes.LastMinuteRiskAssessmentTypeShortCode);
                    break;
                case "CurrentYear":
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                    break;
                // The LMRA_SSC attribute adds the fixed text "LMRA".
                case "LMRA_SSC":
                    parts.Add("LMRA");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown LMRA UID attribute: {attr}");
            }
        }

        // basePrefix is used only when the format has no serial attribute.
        var basePrefix = string.Join(separator, parts);

        var lmraRepo = new LastMinuteRiskAssessmentRepo(new MySql.Data.MySqlClient.MySqlConnection(connectionString));

        var existingUids = await lmraRepo.GetExistingLastMinuteRiskAssessmentUidsAsync(orgId)
            .ConfigureAwait(false);

        string finalUid = string.Empty;
        int serialNumber = 1;

        // When the format has a serial attribute, the whole UID is rebuilt for each candidate with
        // the serial at its configured position, so the serial need not be last; the first
        // candidate not already in use is returned.
        if (formatOptions.Attributes.Contains("FiveDigitSerialNumber"))
        {
            do
            {
                var sequentialPart = serialNumber.ToString("D5");

                var uidParts = new List<string>();
                foreach (var attr in formatOptions.Attributes)
                {
                    if (optionalAttrs.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    {
                        continue;
                    }

                    // This switch needs no default branch because the first pass has already
                    // thrown on any unknown attribute.
                    switch (attr)
                    {
                        case "FiveDigitSerialNumber":
                            uidParts.Add(sequentialPart);
                            break;
                        case "OrganisationShortCode":
                            uidParts.Add(shortCodes.OrganisationShortCode);
                            break;
                        case "SiteShortCode":
                            uidParts.Add(shortCodes.SiteShortCode);
                            break;
                        case "LastMinuteRiskAssessmentTypeShortCode":
                            uidParts.Add(shortCodes.LastMinuteRiskAssessmentTypeShortCode);
                            break;
                        case "CurrentYear":
                            uidParts.Add(DateTime.UtcNow.Year.ToString().Substring(YearSuffixStart));
                            break;
                        case "LMRA_SSC":
                            uidParts.Add("LMRA");
                            break;
                    }
                }

                // Candidates are tried as 00001, 00002 and so on, so gaps left by removed records
                // are reused.
                finalUid = string.Join(separator, uidParts);
                serialNumber++;
            }
            while (existingUids.Contains(finalUid));
        }
        else
        {
            // Without a serial attribute the bare prefix is used if it is free; otherwise a
            // five-digit serial is appended and increased until the UID is unused.
            finalUid = basePrefix;
            while (existingUids.Contains(finalUid))
            {
                finalUid = $"{basePrefix}{separator}{serialNumber:D5}";
                serialNumber++;
            }
        }

        return finalUid;
    }

    /// <summary>
    /// Wraps the population step so that any exception is logged with the organisation id and
    /// reported as the generic message; results are reported through ErrorMessage rather than
    /// Message.
    /// </summary>
    public async Task<InspectionV2ValidationContext> GetInspectionV2ValidationContextAsync(
    int orgId,
    int? siteId,
    int? categoryId,
    string connectionString)
    {
        var context = new InspectionV2ValidationContext();

        try
        {
            await PopulateInspectionV2ContextAsync(context, orgId, siteId, categoryId, connectionString).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "InspectionV2 validation failed for OrgId={OrgId}", orgId);
            context.ErrorMessage = ValidationFailedMessage;
        }

        return context;
    }

    /// <summary>
    /// Checks run in order: module, organisation, site, then inspection type; each failure sets
    /// ErrorMessage and returns, leaving IsSuccess false.
    /// </summary>
    private static async Task PopulateInspectionV2ContextAsync(
    InspectionV2ValidationContext context,
    int orgId,
    int? siteId,
    int? categoryId,
    string connectionString)
    {
        var osmoguardRepo = new OsmoguardRepo(connectionString);
        var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("Inspection V2");
        // A module id of zero or below means "Inspection V2" is not configured for ACM, and no
        // further lookups run.
        if (moduleId <= 0)
        {
            context.ErrorMessage = "InspectionV2 module not found in ACM.";
            return;
        }

        // ModuleId is stored before the organisation check, so a failed context may still carry
        // it.
        context.ModuleId = moduleId;

        var organisation = await new OrganisationRepo(connectionString).GetOrgById(orgId).ConfigureAwait(false);
        if (organisation == null)
        {
            context.ErrorMessage = "No Organisation found for given orgId";
            return;
        }

        // The site is required here: a null or non-positive siteId leaves site null and fails with
        // the same message as a site that does not resolve.
        LocationDBO? site = null;
        if (siteId is > 0)
        {
            site = new IncidentsRepo(connectionString).GetLocationByOrgIdAndId(orgId, siteId.Value);
        }

        if (site == null)
        {
            context.ErrorMessage = "Site not found or inactive for given site Id";
            return;
        }

        // The resolver writes its own ErrorMessage on failure and returns null, so this method
        // only needs to stop.
        var inspectionTypeShortCode = await ResolveInspectionV2TypeShortCodeAsync(
            context,
            orgId,
            categoryId,
            moduleId,
            connectionString).ConfigureAwait(false);
        if (inspectionTypeShortCode == null)
        {
            return;
        }

        // On success only the short codes and module id are stored, not the organisation or site
        // entities.
        context.OrganisationShortCode = organisation.OrganisationShortCode;
        context.SiteShortCode = site.SiteShortCode;
        context.InspectionTypeShortCode = inspectionTypeShortCode;
        context.IsSuccess = true;
    }

    /// <summary>
    /// Returns the short code of the inspection type given by categoryId, or null after recording
    /// why it could not.
    /// </summary>
    private static async Task<string?> ResolveInspectionV2TypeShortCodeAsync(
    InspectionV2ValidationContext context,
    int orgId,
    int? categoryId,
    int moduleId,
    string connectionString)
    {
        // A null or non-positive categoryId is rejected before any query.
        if (categoryId is not > 0)
        {
            context.ErrorMessage = "At least one inspection type is required.";
            return null;
        }

        var validCategoryId = categoryId.Value;
        var inspectionRepo = new InspectionV2Repo(new MySql.Data.MySqlClient.MySqlConnection(connectionString));

        // The category id is validated through the inspection repository against the organisation
        // and module before its short code is read.
        var isValidCategory = await inspectionRepo
            .IsValidInspectionCategoryIdAsync(orgId, validCategoryId, moduleId)
            .ConfigureAwait(false);
        if (!isValidCategory)
        {
            context.ErrorMessage = "One or more inspection type ids are invalid.";
            return null;
        }

        var inspectionTypeShortCode = await inspectionRepo
            .GetInspectionCategoryShortCodeByIdAsync(orgId, validCategoryId, moduleId)
            .ConfigureAwait(false);

        // A category without a short code fails as well, because the UID needs a type segment.
        if (string.IsNullOrEmpty(inspectionTypeShortCode))
        {
            context.ErrorMessage = "Inspection type not found or has no short code";
            return null;
        }

        return inspectionTypeShortCode;
    }

    /// <summary>
    /// Composes the shared helpers: load and validate the format options, build the segments, then
    /// append the next serial based on existing inspection UIDs.
    /// </summary>
    public async Task<string> GenerateInspectionV2UidAsync(
    int orgId,
    InspectionShortCodesDTO shortCodes,
    string connectionString)
    {
        // Missing or invalid options throw from the loader, so no UID is produced without a
        // format.
        var formatOptions = await LoadInspectionUidFormatOptionsAsync(orgId, connectionString).ConfigureAwait(false);

        // The separator defaults to a slash and is used both to join the parts and to match
        // existing UIDs.
        var separator = formatOptions.Separator ?? "/";
        var parts = BuildInspectionUidPrefixParts(formatOptions, shortCodes);

        var inspRepo = new InspectionV2Repo(new MySql.Data.MySqlClient.MySqlConnection(connectionString));
        var existingUids = await inspRepo.GetExistingInspectionV2UidsAsync(orgId).ConfigureAwait(false);
        return AppendNextSerial(parts, separator, existingUids);
    }

    /// <summary>
    /// Loads the "InspectionUIDFormatOptions" entry from PageFlags and throws if it is missing, is
    /// not an object, or has no attributes.
    /// </summary>
    private static async Task<InspectionUIDFormatOptions> LoadInspectionUidFormatOptionsAsync(
    int orgId,
    string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        var flags = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

        // The first entry holding the key is used and later duplicates are ignored.
        var inspUidOptions = flags?.FirstOrDefault(p => p.ContainsKey("InspectionUIDFormatOptions"));
        if (inspUidOptions == null)
        {
            throw new InvalidOperationException("InspectionUIDFormatOptions not found in PageFlags");
        }

        var formatOptionsJson = inspUidOptions["InspectionUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject;
        var formatOptions = formatOptionsJson?.ToObject<InspectionUIDFormatOptions>();
        // The null-conditional check covers both a null options object and a null attribute list,
        // and an empty list fails too.
        if (formatOptions?.Attributes == null || formatOptions.Attributes.Count == 0)
        {
            throw new InvalidOperationException("Invalid UID format options for inspection.");
        }

        return formatOptions;
    }

    /// <summary>
    /// Keeps the configured attribute order, dropping skipped attributes before resolving the rest
    /// to text.
    /// </summary>
    private static List<string> BuildInspectionUidPrefixParts(
    InspectionUIDFormatOptions formatOptions,
    InspectionShortCodesDTO shortCodes)
    {
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];

        return formatOptions.Attributes
            .Where(attr => !IsSkippedInspectionUidAttribute(attr, optionalAttrs, shortCodes))
            .Select(attr => ResolveInspectionUidPart(attr, shortCodes))
            .ToList();
    }

    /// <summary>
    /// Skipping happens before resolution, so the serial attribute never reaches the resolver,
    /// where it would throw.
    /// </summary>
    private static bool IsSkippedInspectionUidAttribute(
    string attr,
    List<string> optionalAttrs,
    InspectionShortCodesDTO shortCodes)
    {
        // The serial attribute is always skipped; SiteShortCode is skipped only when it is
        // optional and empty, and falls to false when it is not optional; InspectionTypeShortCode
        // is skipped whenever it is empty.
        return attr switch
        {
            "FiveDigitSerialNumber" => true,
            "SiteShortCode" when optionalAttrs.Contains(attr) => string.IsNullOrEmpty(shortCodes.SiteShortCode),
            "InspectionTypeShortCode" => string.IsNullOrEmpty(shortCodes.InspectionTypeShortCode),
            _ => false,
        };
    }

    /// <summary>
    /// Maps an attribute to its segment text; any name that is neither skipped nor listed here
    /// throws.
    /// </summary>
    private static string ResolveInspectionUidPart(string attr, InspectionShortCodesDTO shortCodes)
    {
        // The null-forgiving operators only silence compiler warnings; a null code still enters
        // the list and joins as an empty segment. The year uses the invariant culture and keeps
        // its last two digits, and "I_SSC" adds "I".
        return attr switch
        {
            "OrganisationShortCode" => shortCodes.OrganisationShortCode!,
            "SiteShortCode" => shortCodes.SiteShortCode!,
            "InspectionTypeShortCode" => shortCodes.InspectionTypeShortCode!,
            "CurrentYear" => DateTime.UtcNow.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                .Substring(YearSuffixStart),
            "I_SSC" => "I",
            _ => throw new InvalidOperationException($"Unknown UID attribute: {attr}")
        };
    }

    /// <summary>
    /// Same wrapper shape as the InspectionV2 context: any exception is logged with the
    /// organisation id and replaced by the generic message.
    /// </summary>
    public async Task<ActionTrackersValidationContext> GetActionTrackersValidationContextAsync(
    int orgId,
    int? siteId,
    int? categoryId,
    string connectionString)
    {
        var context = new ActionTrackersValidationContext();

        try
        {
            await PopulateActionTrackersContextAsync(context, orgId, siteId, categoryId, connectionString).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ActionTrackers validation failed for OrgId={OrgId}", orgId);
            context.ErrorMessage = ValidationFailedMessage;
        }

        return context;
    }

    /// <summary>
    /// Resolves module, organisation, site and category in that order, then fetches the short codes
    /// an action tracker UID needs.
    /// </summary>
    private static async Task PopulateActionTrackersContextAsync(
    ActionTrackersValidationContext context,
    int orgId,
    int? siteId,
    int? categoryId,
    string connectionString)
    {
        // The module is looked up by the name "Action Trackers"; zero or below stops validation.
        var osmoguardRepo = new OsmoguardRepo(connectionString);
        var moduleId = osmoguardRepo.GetAcmModuleIdByModuleName("Action Trackers");
        if (moduleId <= 0)
        {
            context.ErrorMessage = "Action Trackers module not found in ACM.";
            return;
        }

        context.ModuleId = moduleId;

        var organisation = await new OrganisationRepo(connectionString).GetOrgById(orgId).ConfigureAwait(false);
        if (organisation == null)
        {
            context.ErrorMessage = "No Organisation found for given orgId";
            return;
        }

        // The site is required: a missing or non-positive id fails before any query, and because
        // the conditions short-circuit, the location lookup runs only for a positive id.
        if (!siteId.HasValue || siteId.Value <= 0 || new IncidentsRepo(connectionString)
                .GetLocationByOrgIdAndId(orgId, siteId.Value) == null)
        {
            context.ErrorMessage = "Site not found or inactive for given site Id";
            return;
        }

        // The check above guarantees a value, so reading Value here cannot throw.
        var validSiteId = siteId.Value;
        // A null or non-positive categoryId yields null without a query and reports the same
        // message as an id that does not resolve.
        var categoryConfig = categoryId is > 0
            ? await new CategoryConfigurationsRepo(connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId.Value).ConfigureAwait(false)
            : null;

        if (categoryConfig == null)
        {
            context.ErrorMessage = "Action tracker category not found by ID";
            return;
        }

        // The bulk lookup is given a one-element site list and returns organisation and category
        // codes plus site codes keyed by site id.
        var shortCodes = await new ActionTrackersRepo(connectionString)
            .GetActionTrackerShortCodesBulk(orgId, categoryConfig.Id, moduleId, [validSiteId])
            .ConfigureAwait(false);

        // If the bulk result has no entry for the site, SiteShortCode stays null, and the UID
        // builder can later drop that segment when it is optional.
        context.ShortCodes = new SingleSiteShortCodeDto
        {
            OrganisationShortCode = shortCodes.OrganisationShortCode,
            ActionTrackerCategoryShortCode = shortCodes.ActionTrackerCategoryShortCode,
            SiteShortCode = shortCodes.SiteShortCodes.TryGetValue(validSiteId, out var siteCode) ? siteCode : null,
        };
        context.IsSuccess = true;
    }

    /// <summary>
    /// Returns null instead of throwing when the organisation has no usable format options; the
    /// loader logs a warning in that case, so callers must handle a null UID.
    /// </summary>
    public async Task<string?> GenerateActionTrackerUidAsync(
    int orgId,
    SingleSiteShortCodeDto shortCodes,
    string connectionString)
    {
        var formatOptions = await LoadActionTrackerUidFormatOptionsAsync(orgId, connectionString).ConfigureAwait(false);
        if (formatOptions == null)
        {
            return null;
        }

        // The separator defaults to a slash and is passed to AppendNextSerial so matching uses the
        // same separator as joining.
        var separator = formatOptions.Separator ?? "/";
        var parts = BuildActionTrackerUidParts(formatOptions, shortCodes);

        var actRepo = new ActionTrackersRepo(connectionString);
        var existingUids = await actRepo.GetExistingActionTrackerUids(orgId).ConfigureAwait(false);

        return AppendNextSerial(parts, separator, existingUids);
    }

    /// <summary>
    /// Joins the parts, finds existing UIDs that start with that prefix plus the separator, and
    /// appends the highest parsed suffix plus one as five digits.
    /// </summary>
    private static string AppendNextSerial(
    List<string> parts,
    string separator,
    List<string> existingUids)
    {
        // The trailing separator keeps one prefix from matching a longer segment; if every part
        // was dropped, the prefix is just the separator.
        var prefix = string.Join(separator, parts) + separator;
        // Unparsable suffixes count as 0, and DefaultIfEmpty(0) lets Max work on an empty match,
        // so no matches gives 1. For example, parts I, O1, S2 with existing "I/O1/S2/00004" and
        // "I/O1/S2/X" give 4 and 0, so the next serial is 5.
        var nextSerial = (existingUids
            .Where(uid => uid.StartsWith(prefix))
            .Select(uid => int.TryParse(uid[prefix.Length..], out var serial) ? serial : 0)
            .DefaultIfEmpty(0)
            .Max()) + 1;

        // Enumerable.Append returns a new sequence, so the caller's parts list is left unchanged.
        return string.Join(separator, parts.Append(nextSerial.ToString("D5")));
    }

    /// <summary>
    /// This is an instance method because it writes warnings through the injected logger; it
    /// returns null instead of throwing when options are missing or invalid.
    /// </summary>
    private async Task<ActionTrackerUidFormatOptions?> LoadActionTrackerUidFormatOptionsAsync(
    int orgId,
    string connectionString)
    {
        var organisationPreferences = await new OrganisationRepo(connectionString)
            .GetOrganisationPreferences(orgId)
            .ConfigureAwait(false);

        // Blank PageFlags, or JSON that deserialises to null, gives an empty list, which leads to
        // the not-found warning below rather than an exception.
        var flags = !string.IsNullOrWhiteSpace(organisationPreferences.PageFlags)
            ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags) ?? []
            : [];

        var uidOptions = flags.FirstOrDefault(p => p.ContainsKey("ActionTrackerUidFormatOptions"));
        if (uidOptions == null)
        {
            // The reason is passed as a structured log property, and the warning states that no
            // action tracker will be created for this organisation.
            logger.Warning(
                "{Reason} for OrgId={OrgId}; no Action Tracker will be created",
                "ActionTrackerUidFormatOptions not found in PageFlags",
                orgId);
            return null;
        }

        var formatOptionsJson = uidOptions["ActionTrackerUidFormatOptions"] as Newtonsoft.Json.Linq.JObject;
        var formatOptions = formatOptionsJson?.ToObject<ActionTrackerUidFormatOptions>();
        // Null options, a null attribute list and an empty attribute list are all treated as an
        // invalid configuration.
        if (formatOptions?.Attributes == null || formatOptions.Attributes.Count == 0)
        {
            logger.Warning(
                "{Reason} for OrgId={OrgId}; no Action Tracker will be created",
                "Invalid Ticket UID format configuration.",
                orgId);
            return null;
        }

        return formatOptions;
    }

    /// <summary>
    /// Builds the segments in configured order; apart from the optional site rule, any attribute
    /// that resolves to null or empty text is dropped rather than left as an empty segment.
    /// </summary>
    private static List<string> BuildActionTrackerUidParts(
    ActionTrackerUidFormatOptions formatOptions,
    SingleSiteShortCodeDto shortCodes)
    {
        var optionalAttrs = formatOptions.OptionalAttributes ?? [];
        var parts = new List<string>();

        foreach (var attr in formatOptions.Attributes)
        {
            // An optional SiteShortCode with no site code is skipped before resolution.
            if (attr == "SiteShortCode" && optionalAttrs.Contains(attr) && string.IsNullOrEmpty(shortCodes.SiteShortCode))
            {
                continue;
            }

            // Unknown attribute names, including the serial attribute, resolve to null and are
            // dropped here, so unlike the inspection builder this never throws on configuration.
            var part = ResolveActionTrackerUidPart(attr, shortCodes);
            if (!string.IsNullOrEmpty(part))
            {
                parts.Add(part);
            }
        }

        return parts;
    }

    /// <summary>
    /// Maps an attribute name to its text; the year keeps its last two digits in the invariant
    /// culture, "At_SSC" adds "AT", and anything else gives null.
    /// </summary>
    private static string? ResolveActionTrackerUidPart(string attr, SingleSiteShortCodeDto shortCodes)
    {
        return attr switch
        {
            "OrganisationShortCode" => shortCodes.OrganisationShortCode,
            "SiteShortCode" => shortCodes.SiteShortCode,
            "ActionTrackerCategoryShortCode" => shortCodes.ActionTrackerCategoryShortCode,
            "CurrentYear" => DateTime.UtcNow.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                .Substring(YearSuffixStart),
            "At_SSC" => "AT",
            _ => null
        };
    }
}

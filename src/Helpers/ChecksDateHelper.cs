/*
 * Finds the first usable date among named checks in a checks JSON object and returns it as UTC.
 * ExtractUtcDate walks each Sections entry and its Checks array and keeps checks whose label
 * matches a requested name. It turns each value into UTC through ParseCheckValueToUtc. Values with
 * an explicit offset or Z are read as instants; the rest are parsed against LocalDateFormats and
 * handed to TimeConverter.UtcTime with the organisation time zone id.
 */
using System.Globalization;
using IncidentReporter.DAL.Helpers;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

/// <summary>Extracts UTC dates from standard module checks JSON (Date Of Action, etc.).</summary>
public static class ChecksDateHelper
{
    private const char IsoSeparator = 'T';
    private const char SpaceSeparator = ' ';
    private static readonly char[] OffsetSigns = { '+', '-' };

    // Checks often store display dates without an explicit offset; treat as wall time in the
    // organisation timezone unless the string carries a real offset or UTC (Z) suffix.
    private static readonly string[] LocalDateFormats =
    {
        "dd-MMM-yyyy",
        "yyyy-MM-dd",
        "dd-MM-yyyy",
        "dd-MMM-yyyy hh:mm:ss tt",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss.fff"
    };

    /// <summary>
    /// Returns null when checks is not an object with a Sections array, when checkNames is null, or
    /// when no matching check yields a date. The query is lazy, so FirstOrDefault stops at the
    /// first parsed date. A matching check with an unparseable value is skipped and the search goes
    /// on, in section order and then check order.
    /// </summary>
    public static DateTime? ExtractUtcDate(JToken? checks, IEnumerable<string> checkNames, string timeZoneId)
    {
        var sections = (checks as JObject)?["Sections"] as JArray;
        if (sections == null || checkNames == null)
            return null;

        // Materialised once so the name sequence is not re-enumerated for every check.
        var names = checkNames.ToList();

        var dates =
            from section in sections.OfType<JObject>()
            from check in section["Checks"] as JArray ?? new JArray()
            where check is JObject checkObject && IsNamedCheck(checkObject, names)
            select ParseCheckValueToUtc(check["Value"], timeZoneId);

        return dates.FirstOrDefault(utcDate => utcDate.HasValue);
    }

    private static bool IsNamedCheck(JObject check, List<string> names)
    {
        // Only the label is trimmed; names are compared as given, case-insensitively, and a blank
        // label never matches.
        var label = check["Check"]?.ToString()?.Trim();
        return !string.IsNullOrWhiteSpace(label) &&
               names.Contains(label, StringComparer.OrdinalIgnoreCase);
    }

    private static DateTime? ParseCheckValueToUtc(JToken? valueToken, string timeZoneId)
    {
        if (valueToken == null || valueToken.Type == JTokenType.Null)
            return null;

        // A token already typed as Date is converted from its stored value without first being
        // turned into text.
        if (valueToken is JValue jValue && jValue.Type == JTokenType.Date)
            return DateTokenToUtc(jValue.Value, timeZoneId);

        var value = valueToken.ToString().Trim();
        if (value.Length == 0)
            return null;

        // Tried before the exact formats, none of which carry an offset specifier, so a time part
        // such as 10:00:00+01:00 becomes 09:00 UTC here instead of failing.
        if (TryParseExplicitOffsetDateTime(value, out var offsetUtc))
            return offsetUtc;

        // With DateTimeStyles.None the parsed value has Kind Unspecified, so it is taken as wall
        // time in timeZoneId.
        if (!DateTime.TryParseExact(value, LocalDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;

        return LocalToUtc(local, timeZoneId);
    }

    private static DateTime? DateTokenToUtc(object? tokenValue, string timeZoneId)
    {
        switch (tokenValue)
        {
            case DateTimeOffset offsetValue:
                return offsetValue.UtcDateTime;

            case DateTime dateTimeValue:
                // Local values are converted with the machine's own zone via ToUniversalTime; only
                // Unspecified values are interpreted in timeZoneId.
                return dateTimeValue.Kind switch
                {
                    DateTimeKind.Utc     => dateTimeValue,
                    DateTimeKind.Local   => dateTimeValue.ToUniversalTime(),
                    _                    => LocalToUtc(dateTimeValue, timeZoneId)
                };

            default:
                return null;
        }
    }

    private static DateTime LocalToUtc(DateTime local, string timeZoneId)
    {
        // Clears the Kind so TimeConverter.UtcTime receives a plain wall time for timeZoneId
        // whatever the input's Kind was.
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return TimeConverter.UtcTime(unspecified, timeZoneId);
    }

    /// <summary>Parses strings that include an explicit offset (+01:00, Z) as instants.</summary>
    public static bool TryParseExplicitOffsetDateTime(string value, out DateTime utcDateTime)
    {
        utcDateTime = default;

        // A 'T' wins over a space when both appear; a value with neither is treated as date-only
        // and so has no offset.
        var timeSeparatorIndex = value.IndexOf(IsoSeparator);
        if (timeSeparatorIndex < 0)
            timeSeparatorIndex = value.IndexOf(SpaceSeparator);

        if (timeSeparatorIndex < 0)
            return false;

        // Only the text after the separator is searched, so the hyphens of a yyyy-MM-dd date are
        // not mistaken for a negative offset.
        var timePart = value[(timeSeparatorIndex + 1)..];
        var hasOffset = timePart.IndexOfAny(OffsetSigns) >= 0
                        || timePart.EndsWith("Z", StringComparison.OrdinalIgnoreCase);

        // Both an offset marker and a successful parse are required; otherwise
        // ParseCheckValueToUtc falls back to the local formats.
        if (!hasOffset || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return false;

        utcDateTime = parsed.UtcDateTime;
        return true;
    }
}

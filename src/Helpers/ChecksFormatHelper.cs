/*
 * Builds two compact JSON shapes from module checks. BuildInitialActionChecksJson copies role keys
 * whose arrays hold positive user ids and records which role the acting user belongs to. It then
 * appends a single ActionsTaken entry. BuildListPageChecksJson produces an array of one-property
 * objects mapping a check label to its display text. It uses the DisplayAsColumnChecks list when
 * present and otherwise the DisplayAsColumn flag on each check, and both routes format values
 * through FormatCheckValue.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

public static class ChecksFormatHelper
{
    /// <summary>
    /// Initial module action: builds checks JSON holding the dynamic actor role keys
    /// (e.g. director, managers) required by next-state resolution, plus the first
    /// ActionsTaken entry.
    /// Does not inject Sections or any wire-level template.
    /// </summary>
    public static string BuildInitialActionChecksJson(
        JToken? requestChecks,
        int userId,
        string userName,
        string stateName,
        DateTime utcNow)
    {
        var root = new JObject();

        // Case-insensitive, so role keys differing only in case share one entry and the later
        // array's ids replace the earlier ones.
        var dynamicFields = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        if (requestChecks is JObject checksObject)
        {
            foreach (var prop in checksObject.Properties())
            {
                if (ReservedKeys.Contains(prop.Name))
                    continue;

                if (prop.Value is not JArray arr)
                    continue;

                var userIds = new List<int>();
                foreach (var item in arr)
                {
                    // Numbers and numeric strings are accepted, while zero, negatives and
                    // non-numeric items are dropped. Distinct below removes repeats, so ["5", 5,
                    // 0, "x", 7] yields [5, 7].
                    if (int.TryParse(item.ToString(), out var id) && id > 0)
                        userIds.Add(id);
                }

                userIds = userIds.Distinct().ToList();
                // A role with no valid ids is left out of the output entirely.
                if (userIds.Any())
                    dynamicFields[prop.Name] = userIds;
            }
        }

        string? dynamicActor = null;
        // When the user is in no role, FirstOrDefault returns a default pair whose Key is null,
        // hence the check below. When the user is in several roles, the first one the dictionary
        // enumerates is recorded.
        var match = dynamicFields.FirstOrDefault(x => x.Value != null && x.Value.Contains(userId));
        if (!string.IsNullOrWhiteSpace(match.Key))
            dynamicActor = match.Key;

        foreach (var kv in dynamicFields)
        {
            root[kv.Key] = JArray.FromObject(kv.Value);
        }

        var history = new JArray();
        root["ActionsTaken"] = history;

        // DynamicActor stays null when no role matched; Timestamp uses the round-trip o format.
        history.Add(new JObject
        {
            ["UserId"] = userId,
            ["UserName"] = userName,
            ["StateName"] = stateName,
            ["DynamicActor"] = dynamicActor,
            ["Timestamp"] = utcNow.ToString("o")
        });

        return root.ToString(Formatting.None);
    }

    private static readonly HashSet<string> ReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sections",
        "ActionsTaken",
        "TransitionHistory"
    };

    public static string? BuildListPageChecksJson(JToken? checks)
    {
        // Returns null for anything that is not a JSON object.
        if (checks is not JObject root)
            return null;

        var columns = root["DisplayAsColumnChecks"] as JArray;
        if (columns == null || columns.Count == 0)
            return BuildListPageChecksJsonByDisplayAsColumnFlags(root);

        var sections = root["Sections"] as JArray ?? new JArray();
        // Each column entry contributes only its first property name, and non-object entries and
        // empty objects are skipped. A label not found in Sections still yields an entry:
        // [{"Priority": ...}] becomes [{"Priority":"High"}] or [{"Priority":""}].
        var result = new JArray(columns
            .OfType<JObject>()
            .Select(column => column.Properties().FirstOrDefault())
            .OfType<JProperty>()
            .Select(property => new JObject
            {
                [property.Name] = FindListPageValue(sections, property.Name)
            }));
        return result.ToString(Formatting.None);
    }

    private static string FindListPageValue(JArray sections, string label)
    {
        var name = label.Trim();
        // Takes the first matching check in each section, in section order, and returns the first
        // non-empty formatted value across sections. Labels are trimmed and compared
        // case-insensitively.
        return sections
            .Select(section => (section["Checks"] as JArray)?.FirstOrDefault(check =>
                string.Equals(check["Check"]?.ToString()?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            .OfType<JToken>()
            .Select(FormatCheckValue)
            .FirstOrDefault(value => value.Length > 0)
            ?? string.Empty;
    }

    /// <summary>Older payloads: a check is shown on the module list when DisplayAsColumn is true.</summary>
    private static string? BuildListPageChecksJsonByDisplayAsColumnFlags(JObject checksRoot)
    {
        // The null-conditional on section tolerates null entries inside the Sections array.
        var columns = (checksRoot["Sections"] as JArray ?? new JArray())
            .SelectMany(section => (section?["Checks"] as JArray) ?? new JArray())
            .Select(BuildDisplayColumn)
            .OfType<JObject>()
            .ToList();
        // Returns null rather than an empty array when no check is flagged.
        if (columns.Count <= 0)
            return null;
        return new JArray(columns).ToString(Formatting.None);
    }

    private static JObject? BuildDisplayColumn(JToken check)
    {
        var label = check["Check"]?.ToString();
        // A blank label, or a DisplayAsColumn flag that is missing, null or false, excludes the
        // check.
        var showAsColumn = !string.IsNullOrWhiteSpace(label)
                           && check["CheckConfiguration"] is { } config
                           && config["DisplayAsColumn"]?.Value<bool?>() == true;
        if (!showAsColumn)
            return null;
        return new JObject { [label!] = FormatCheckValue(check) };
    }

    private static string FormatCheckValue(JToken check)
    {
        // A null or missing Value yields an empty string even when a DisplayValue exists.
        var value = check["Value"];
        if (value == null || value.Type == JTokenType.Null)
            return string.Empty;
        // DisplayValue is preferred only for checks whose Type is module-association, compared
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(check["DisplayValue"]?.ToString()) &&
            string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
            return check["DisplayValue"]!.ToString();
        // Objects and arrays are written as compact JSON; scalars use their plain text.
        return value.Type is JTokenType.Object or JTokenType.Array
            ? value.ToString(Formatting.None)
            : value.ToString();
    }
}

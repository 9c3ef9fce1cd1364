using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// When a back-fill config fires, the source record's checks_json must be updated so the
    /// source form's module-association check shows the new target record.
    /// This helper finds the matching check in a checksJson string and injects the target record ID.
    /// </summary>
    public static class ReverseChecksBackFillHelper
    {
        /// <summary>
        /// Returns an updated checksJson string, or null if the check could not be found.
        /// </summary>
        public static string InjectTargetRecordId(
            string checksJson, int? sectionId, string checkId, int targetRecordId)
        {
            if (string.IsNullOrWhiteSpace(checksJson) || string.IsNullOrWhiteSpace(checkId))
                return null;

            JToken root;
            try { root = JToken.Parse(checksJson); }
            catch (JsonException) { return null; }

            // Same two shapes as the sync helper accepts: an object with "Sections", or the bare
            // array.
            JArray sections = (root as JObject)?["Sections"] as JArray ?? root as JArray;
            if (sections == null)
                return null;

            JToken matchedCheck = FindCheck(sections, sectionId, checkId);
            if (matchedCheck == null)
                return null;

            // Mutates the parsed tree in place, so serialising root below carries the change while
            // leaving all other content untouched.
            SetValue(matchedCheck, targetRecordId);

            // Output is compact and may differ in whitespace from the input even where nothing
            // else changed.
            return root.ToString(Formatting.None);
        }

        private static JToken FindCheck(JArray sections, int? sectionId, string checkId)
        {
            foreach (JToken section in sections)
            {
                // With a sectionId, sections lacking a numeric SectionId are skipped; without one,
                // the first check with that Id anywhere wins.
                if (sectionId.HasValue && section["SectionId"]?.Value<int?>() != sectionId.Value)
                    continue;

                JArray checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (JToken check in checks)
                {
                    string id = check["Id"]?.ToString();
                    if (string.Equals(id, checkId, StringComparison.OrdinalIgnoreCase))
                        return check;
                }
            }
            return null;
        }

        private static void SetValue(JToken check, int targetRecordId)
        {
            JToken valueToken = check["Value"];

            if (valueToken != null && valueToken.Type == JTokenType.Array)
            {
                // Array value (multi-select) — append if absent
                JArray arr = (JArray)valueToken;
                foreach (JToken item in arr)
                {
                    // Only integer items are compared, so a string "5" already present does not
                    // stop 5 being appended again.
                    if (item.Type == JTokenType.Integer && item.Value<int>() == targetRecordId)
                        return; // already present
                }
                arr.Add(targetRecordId);
            }
            else
            {
                // A missing, null or scalar value is overwritten, discarding any earlier single
                // selection.
                check["Value"] = targetRecordId;
            }
        }
    }
}

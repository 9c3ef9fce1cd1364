/*
 * Builds a map from actor key to the distinct positive record ids chosen in module-association
 * checks that are flagged as actor-context identifiers. FromChecks accepts a checks JSON string
 * whose root is either a sections array or an object holding one under "Sections". It returns an
 * empty map for blank or unparsable input instead of throwing. Keys compare case-insensitively, so
 * actorKeys differing only in case share one list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public static class TargetActorContextHelper
    {
        public static Dictionary<string, List<int>> FromChecks(string checksJson)
        {
            var result = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(checksJson))
                return result;

            JToken root;
            try { root = JToken.Parse(checksJson); }
            catch (JsonException) { return result; }

            JArray sections = root as JArray ?? (root as JObject)?["Sections"] as JArray;
            if (sections == null)
                return result;

            foreach (JToken sectionToken in sections)
            {
                JObject section = sectionToken as JObject;
                if (section == null)
                    continue;

                JArray checks = section["Checks"] as JArray;
                if (checks == null)
                    continue;

                foreach (JToken checkToken in checks)
                {
                    JObject check = checkToken as JObject;
                    if (check == null)
                        continue;

                    JToken config = check["CheckConfiguration"]?["ModuleAssociationConfiguration"];
                    bool actorDriven;
                    // The flag must parse as boolean true, so JSON true and the string "true"
                    // qualify, while 1 or a missing setting do not.
                    if (!bool.TryParse(config?["isActorContextIdentifier"]?.ToString(), out actorDriven) || !actorDriven)
                        continue;

                    string actorKey = config?["actorKey"]?.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(actorKey))
                        continue;

                    JToken value = check["Value"];
                    // A scalar Value is wrapped in an array so single- and multi-select checks
                    // share one loop; a missing or null Value becomes a null token and is skipped
                    // below.
                    IEnumerable<JToken> values = value as JArray ?? new JArray { value };
                    foreach (JToken token in values)
                    {
                        // Nested arrays, objects and booleans are ignored, as are zero, negative
                        // ids and text that is not an int.
                        if (token.Type != JTokenType.Integer && token.Type != JTokenType.String)
                            continue;

                        int id;
                        if (!int.TryParse(token.ToString(), out id) || id <= 0)
                            continue;

                        List<int> ids;
                        if (!result.TryGetValue(actorKey, out ids))
                        {
                            ids = new List<int>();
                            result[actorKey] = ids;
                        }

                        // Ids keep first-seen order per key, and repeats across checks sharing an
                        // actorKey are dropped.
                        if (!ids.Contains(id))
                            ids.Add(id);
                    }
                }
            }

            return result;
        }
    }
}

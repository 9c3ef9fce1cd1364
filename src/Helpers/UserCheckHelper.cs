using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// Reads and fills the User checks of a checks document: module-association checks whose target
    /// module is the Users module and whose value is one user id or an array of ids.
    /// </summary>
    public static class UserCheckHelper
    {
        /// <summary>
        /// The name of the check that records who an item is assigned to.
        /// </summary>
        private const string AssigneeCheckName = "Assigned to";

        /// <summary>
        /// Parses a checks document with <see cref="DateParseHandling.None"/>, so date-like strings are kept
        /// as written.
        /// </summary>
        public static JToken Parse(string checksJson)
        {
            // Without DateParseHandling.None, Newtonsoft would turn ISO date strings into DateTime
            // tokens and write them back in a different format.
            using var reader = new JsonTextReader(new StringReader(checksJson)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }

        /// <summary>
        /// The user ids carried by the "Assigned to" User checks, distinct, in checks order.
        /// </summary>
        public static List<int> ReadAssigneeIds(JToken checks, int usersModuleId)
        {
            // Check names are compared trimmed and case-insensitively, so " assigned TO " also
            // matches. Ids that repeat across several checks appear only once.
            return FindUserChecks(checks, usersModuleId)
                .Where(check => string.Equals(check["Check"]?.ToString().Trim(), AssigneeCheckName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(check => ReadUserIds(check["Value"]))
                .Distinct().ToList();
        }

        /// <summary>
        /// Replaces a User check's DisplayValue with the users' names, resolved through
        /// <paramref name="findUserName"/> by id. Returns whether any name was set; a check whose ids all
        /// resolve to nothing keeps its current DisplayValue.
        /// </summary>
        public static async Task<bool> SetDisplayValuesAsync(JToken checks, int usersModuleId,
            Func<int, Task<string?>> findUserName)
        {
            bool changed = false;
            // The checks are changed in place, so the caller must serialise the same token to keep
            // the new names.
            foreach (JObject check in FindUserChecks(checks, usersModuleId))
            {
                var names = new List<string>();
                foreach (int id in ReadUserIds(check["Value"]))
                {
                    // Lookups run one after another, one call per id. Ids repeated within a check
                    // were already removed.
                    string? name = await findUserName(id).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
                // A check whose ids all resolve to nothing keeps its stale DisplayValue instead of
                // being blanked.
                if (names.Count > 0)
                {
                    check["DisplayValue"] = string.Join(", ", names);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The User checks in a checks document: sections > checks > those that are module associations
        /// targeting the Users module.
        /// </summary>
        private static List<JObject> FindUserChecks(JToken checks, int usersModuleId)
        {
            // Both a root object with "Sections" and a bare sections array are accepted. Any other
            // shape yields no checks.
            JToken sections = (checks as JObject)?["Sections"] ?? checks;
            return (sections as JArray ?? new JArray())
                .SelectMany(section => (section["Checks"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Where(check => IsUserCheck(check, usersModuleId))
                .ToList();
        }

        /// <summary>
        /// The check type is matched case-insensitively, while targetModuleId is looked up
        /// case-insensitively and can be a number or a numeric string.
        /// </summary>
        private static bool IsUserCheck(JObject check, int usersModuleId)
        {
            if (!string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            JObject? configuration = check["CheckConfiguration"] as JObject;
            JToken? association = configuration?["ModuleAssociationConfiguration"];
            JToken? configuredTarget = (association as JObject)?.GetValue("targetModuleId",
                StringComparison.OrdinalIgnoreCase);
            return int.TryParse(configuredTarget?.ToString(), out int targetModuleId) && targetModuleId == usersModuleId;
        }

        /// <summary>
        /// A single value is treated as a one-item list, and null becomes a JSON null that is then
        /// dropped. Only positive ints are kept, distinct.
        /// </summary>
        private static IEnumerable<int> ReadUserIds(JToken? value)
        {
            // JValue.CreateNull stands in for a missing Value, so a missing value yields no ids
            // instead of throwing.
            IEnumerable<JToken> items = value is JArray array ? array : new[] { value ?? JValue.CreateNull() };
            return items.Select(item => int.TryParse(item.ToString(), out int id) ? id : 0).Where(id => id > 0).Distinct();
        }
    }
}

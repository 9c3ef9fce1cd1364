/*
 * Writes resolved field values into a JSON layout of sections that hold checks, then optionally
 * links one main module-association check to the source record. ResolveTargetChecksJson accepts
 * either an object with a Sections array or a bare array. It sets each check's Value, and its
 * Result when present, from resolvedFields entries keyed "check:{sectionId}:{checkId}".
 * ApplyMainAssociation then works on the same modified sections. A missing Sections array returns
 * the input unchanged, any exception yields an empty Sections object, and otherwise the output is
 * compact JSON with a Sections property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public class CheckMappingHelper : ICheckMappingHelper
    {
        private readonly ILogger _logger;

        public CheckMappingHelper(ILogger logger)
        {
            _logger = logger;
        }

        public string ResolveTargetChecksJson(string targetConfigJson, Dictionary<string, string> resolvedFields)
        {
            if (string.IsNullOrEmpty(targetConfigJson))
            {
                _logger.Warning("Target configuration JSON is empty. Returning empty sections.");
                // Null or empty input serializes the anonymous object to {"Sections":[]}, the same
                // shape the outer catch returns.
                return JsonConvert.SerializeObject(new { Sections = new List<object>() });
            }

            try
            {
                var parsedToken = JToken.Parse(targetConfigJson);
                JArray sectionsArray = null;

                if (parsedToken is JObject rootObj)
                {
                    // The JObject indexer is case-sensitive, so only a property spelled "Sections"
                    // that holds an array is used; anything else leaves sectionsArray null.
                    var searchSectionsArray = rootObj["Sections"] as JArray;
                    if (searchSectionsArray != null)
                    {
                        sectionsArray = searchSectionsArray;
                    }
                }
                else if (parsedToken is JArray parsedArray)
                {
                    sectionsArray = parsedArray;
                }

                if (sectionsArray == null)
                {
                    _logger.Warning("Could not find Sections in target configuration JSON.");
                    // For example, a root object without a Sections array, or a bare scalar, comes
                    // back exactly as passed in.
                    return targetConfigJson;
                }

                foreach (var section in sectionsArray)
                {
                    // SectionId is preferred and Id is the fallback. A value that cannot convert
                    // to int throws, and the outer catch then returns empty Sections.
                    int? sectionId = section["SectionId"]?.Value<int?>() ?? section["Id"]?.Value<int?>();
                    if (sectionId == null) continue;

                    var checksArray = section["Checks"] as JArray;
                    if (checksArray == null) continue;

                    foreach (var check in checksArray)
                    {
                        // The Id is turned into text, so section 3 with check Id 7 looks up the
                        // key "check:3:7".
                        var checkIdStr = check["Id"]?.ToString();
                        if (string.IsNullOrEmpty(checkIdStr)) continue;

                        string mappingKey = $"check:{sectionId}:{checkIdStr}";
                        if (resolvedFields.TryGetValue(mappingKey, out var resolvedValue))
                        {
                            JToken tokenValue;
                            try
                            {
                                // Text that looks like a JSON array or object, or that parses as a
                                // decimal, becomes a parsed token, so "12.5" becomes a number and
                                // "[1,2]" becomes an array. Everything else, including "true" or
                                // an empty string, stays a string. decimal.TryParse uses the
                                // current culture, so text it accepts but JSON rejects falls to
                                // the catch and stays a string.
                                if (!string.IsNullOrEmpty(resolvedValue) &&
                                    ((resolvedValue.StartsWith("[") && resolvedValue.EndsWith("]")) ||
                                     (resolvedValue.StartsWith("{") && resolvedValue.EndsWith("}")) ||
                                     decimal.TryParse(resolvedValue, out _)))
                                {
                                    tokenValue = JToken.Parse(resolvedValue);
                                }
                                else
                                {
                                    tokenValue = new JValue(resolvedValue);
                                }
                            }
                            catch
                            {
                                tokenValue = new JValue(resolvedValue);
                            }

                            check["Value"] = tokenValue;
                            // The JObject indexer returns null only for an absent property, so
                            // Result is overwritten whenever the check has one, even one holding
                            // JSON null.
                            if (check["Result"] != null)
                            {
                                check["Result"] = tokenValue;
                            }
                            _logger.Debug("Mapped value to target check {MappingKey}", mappingKey);
                        }
                    }
                }

                // This runs after the explicit mapping. A check that has its own key in
                // resolvedFields is never picked as the main association, so its explicit value is
                // not overwritten.
                ApplyMainAssociation(sectionsArray, resolvedFields);

                if (parsedToken is JObject)
                {
                    // All edits were made in place on the parsed tree, so serializing the root
                    // keeps any other root properties.
                    return parsedToken.ToString(Formatting.None);
                }
                else
                {
                    // A bare array input comes back wrapped, so the output shape differs from the
                    // input here.
                    var wrapper = new JObject { ["Sections"] = sectionsArray };
                    return wrapper.ToString(Formatting.None);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error resolving target checks JSON");
                return JsonConvert.SerializeObject(new { Sections = new List<object>() });
            }
        }

        /// <summary>
        /// Sets at most one check, and only when source_module_id and source_record_id are both
        /// positive integers. For example, ids 4 and 120 with name "Fire" give Value
        /// {"OptionId":120,"OptionText":"Fire"}. The value is wrapped in a one-item array when the
        /// check allows multiple selection. Result is not touched here.
        /// </summary>
        private void ApplyMainAssociation(JArray sections, Dictionary<string, string> resolvedFields)
        {
            if (!TryGetSourceRecord(resolvedFields, out int sourceModuleId, out int sourceRecordId))
                return;

            var mainCheck = FindMainAssociationCheck(sections, sourceModuleId, resolvedFields);
            if (mainCheck == null)
                return;

            resolvedFields.TryGetValue("source_record_name", out var sourceRecordName);
            var option = new JObject
            {
                ["OptionId"] = sourceRecordId,
                ["OptionText"] = sourceRecordName ?? string.Empty
            };

            mainCheck["Value"] = IsMultipleSelection(mainCheck) ? new JArray(option) : option;
            _logger.Information(
                "Main association check {CheckId} set to source record {RecordId}",
                mainCheck["Id"]?.ToString(),
                sourceRecordId);
        }

        /// <summary>
        /// Both ids must pass for the result to be true.
        /// </summary>
        private static bool TryGetSourceRecord(
            Dictionary<string, string> resolvedFields,
            out int sourceModuleId,
            out int sourceRecordId)
        {
            // This is set up front because && skips the second call when the module id fails, and
            // an out parameter must still be assigned.
            sourceRecordId = 0;
            return TryGetPositiveInt(resolvedFields, "source_module_id", out sourceModuleId)
                && TryGetPositiveInt(resolvedFields, "source_record_id", out sourceRecordId);
        }

        private static bool TryGetPositiveInt(
            Dictionary<string, string> resolvedFields,
            string key,
            out int value)
        {
            // A missing key, unparsable text, "0" or "-3" all return false.
            value = 0;
            return resolvedFields.TryGetValue(key, out var rawValue)
                && int.TryParse(rawValue, out value)
                && value > 0;
        }

        private static JToken FindMainAssociationCheck(
            JArray sections,
            int sourceModuleId,
            Dictionary<string, string> resolvedFields)
        {
            foreach (var section in sections)
            {
                // Unlike the mapping loop, a section without an id is not skipped here. Its key
                // becomes "check::7", so only such a key can exclude its checks.
                var sectionId = section["SectionId"]?.Value<int?>() ?? section["Id"]?.Value<int?>();
                if (section["Checks"] is not JArray checksArray)
                    continue;

                // Sections and checks are scanned in order, and the first qualifying check wins.
                var mainCheck = checksArray.FirstOrDefault(check =>
                    IsMainAssociationFor(check, sourceModuleId) &&
                    !resolvedFields.ContainsKey($"check:{sectionId}:{check["Id"]}"));

                if (mainCheck is not null)
                    return mainCheck;
            }

            return null;
        }

        private static bool IsMainAssociationFor(JToken check, int sourceModuleId)
        {
            // Type is compared case-insensitively. The main flag and target module id are read
            // from CheckConfiguration.ModuleAssociationConfiguration, and a missing or unparsable
            // targetModuleId never matches.
            if (!string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
                return false;

            var settings = check["CheckConfiguration"]?["ModuleAssociationConfiguration"];
            return settings is not null
                && ReadBool(settings, "isMainAssociation")
                && ReadInt(settings, "targetModuleId") == sourceModuleId;
        }

        private static bool IsMultipleSelection(JToken check)
        {
            var checkConfiguration = check["CheckConfiguration"];
            // selectionMode is read only in camelCase. The Multiselect flag on CheckConfiguration
            // is an alternative way to enable multiple selection.
            var selectionMode = checkConfiguration?["ModuleAssociationConfiguration"]?["selectionMode"]?.ToString();
            return string.Equals(selectionMode, "multiple", StringComparison.OrdinalIgnoreCase)
                || checkConfiguration?["Multiselect"]?.Value<bool?>() == true;
        }

        private static JToken ReadSetting(JToken settings, string camelCaseName)
        {
            // Tries the given name, then the same name with its first letter upper-cased, for
            // example targetModuleId and then TargetModuleId. The name must be non-empty, or the
            // index throws.
            return settings[camelCaseName]
                ?? settings[char.ToUpperInvariant(camelCaseName[0]) + camelCaseName[1..]];
        }

        private static bool ReadBool(JToken settings, string camelCaseName)
        {
            // A JSON true prints as "True", and bool.TryParse accepts it, as it also accepts a
            // string "true". Missing or unparsable values count as false.
            return bool.TryParse(ReadSetting(settings, camelCaseName)?.ToString(), out var value) && value;
        }

        private static int? ReadInt(JToken settings, string camelCaseName)
        {
            // A missing or non-integer setting gives null.
            return int.TryParse(ReadSetting(settings, camelCaseName)?.ToString(), out var value)
                ? value
                : null;
        }
    }
}

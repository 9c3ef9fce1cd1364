/*
 * Decides whether a trigger configuration fires for an incoming module event, and builds the
 * key-value map that a firing trigger hands on. EvaluateConditions runs three stages in order: the
 * optional source module type, then status transitions read as JSON from the config, then
 * check-value condition rules chained by AND/OR connectors. The first stage that fails logs the
 * reason and returns false. Condition rules and "check_value" field mappings both read answers
 * through ReadCheckValue, which searches the event's checks JSON by section and check id. The only
 * shared state is the injected logger.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Services;

public class TriggerEvaluationService : ITriggerEvaluationService
{
    private readonly ILogger _logger;

    public TriggerEvaluationService(ILogger logger)
    {
        _logger = logger;
    }

    public bool EvaluateConditions(TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent)
    {
        // A config without SourceModuleTypeId accepts events from any source module type.
        if (config.SourceModuleTypeId.HasValue &&
            triggerEvent.SourceModuleTypeId != config.SourceModuleTypeId.Value)
        {
            _logger.Information("Config {ConfigId}: source module type mismatch. Expected={Expected}, Actual={Actual}",
                config.Id, config.SourceModuleTypeId.Value, triggerEvent.SourceModuleTypeId);
            return false;
        }

        // Each stage short-circuits, so once an earlier stage fails, later stages are neither
        // evaluated nor logged.
        if (!EvaluateTransitions(config, triggerEvent))
        {
            _logger.Information("Config {ConfigId}: status transition not matched.", config.Id);
            return false;
        }

        if (!EvaluateConditionGroup(config, triggerEvent))
        {
            _logger.Information("Config {ConfigId}: condition(s) not met.", config.Id);
            return false;
        }

        return true;
    }

    /// <summary>
    /// SourceType and TargetType are matched case-insensitively. A source column named "id" or
    /// "source_record_id" resolves to SourceRecordId instead of a SourceDbColumns lookup. Target
    /// keys carry a prefix, so a "db_column" target "status" becomes "db:status". An unrecognised
    /// target type is keyed by the mapping Id, which keeps such mappings from colliding with each
    /// other.
    /// </summary>
    public Dictionary<string, string> ResolveFieldMappings(
        List<TriggerFieldMappingEntity> mappings,
        ModuleTriggerEventDto triggerEvent)
    {
        var result = new Dictionary<string, string>();

        foreach (var mapping in mappings)
        {
            string? sourceValue = mapping.SourceType?.ToLower() switch
            {
                "db_column" => string.Equals(mapping.SourceDbColumn, "id", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(mapping.SourceDbColumn, "source_record_id", StringComparison.OrdinalIgnoreCase)
                    ? triggerEvent.SourceRecordId.ToString()
                    : triggerEvent.SourceDbColumns.FirstOrDefault(x =>
                        string.Equals(x.Key, mapping.SourceDbColumn, StringComparison.OrdinalIgnoreCase)).Value,
                "check_value" => ReadCheckValue(
                    triggerEvent.SourceChecksJson,
                    mapping.SourceSectionId,
                    mapping.SourceCheckId),
                "static_value" => mapping.SourceStaticValue,
                _             => null
            };

            // Null comes from an unknown source type, a missing column or an unfound check, and
            // such a mapping is dropped. An empty string is still written.
            if (sourceValue is null) continue;

            string? targetKey = mapping.TargetType?.ToLower() switch
            {
                "db_column"   => $"db:{mapping.TargetDbColumn}",
                "check_value" => $"check:{mapping.TargetSectionId}:{mapping.TargetCheckId}",
                _            => $"unknown:{mapping.Id}"
            };

            // When two mappings produce the same key, the later mapping overwrites the earlier
            // one.
            result[targetKey!] = sourceValue;
        }

        return result;
    }

    /// <summary>
    /// Missing or empty transition JSON, or an empty rule list, lets every transition pass, and a
    /// single matching rule is enough. Malformed JSON makes the config fail to match rather than
    /// throw.
    /// </summary>
    private bool EvaluateTransitions(TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent)
    {
        var transitionJson = config.TriggerFromStatusId;
        if (string.IsNullOrEmpty(transitionJson))
            return true;

        try
        {
            var transitions = JsonConvert.DeserializeObject<List<TransitionRule>>(transitionJson);
            if (transitions == null || transitions.Count == 0)
                return true;

            var isMatch = transitions.Exists(transition =>
                IsTransitionMatch(transition, triggerEvent.PreviousStateTypeId, triggerEvent.NewStateTypeId));

            if (isMatch)
            {
                _logger.Information("Config {ConfigId}: transition matched. From={From}, To={To}",
                    config.Id, triggerEvent.PreviousStateTypeId, triggerEvent.NewStateTypeId);
                return true;
            }

            _logger.Information("Config {ConfigId}: no transition matched. From={From}, To={To}",
                config.Id, triggerEvent.PreviousStateTypeId, triggerEvent.NewStateTypeId);
            return false;
        }
        catch (JsonException ex)
        {
            _logger.Warning("Config {ConfigId}: failed to parse transition JSON: {Error}",
                config.Id, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// An empty From or To list acts as a wildcard. For example, From [1,2] with To [] matches a
    /// move from 2 to 5. The same rule does not match when the previous state is null, because its
    /// From list is not empty.
    /// </summary>
    private static bool IsTransitionMatch(TransitionRule transition, int? previousStateTypeId, int? newStateTypeId)
    {
        var fromList = transition.From ?? new List<int>();
        var toList = transition.To ?? new List<int>();

        // A missing new state is compared as 0, so only an empty To list or one containing 0
        // accepts it.
        var toOk = toList.Count == 0 || toList.Contains(newStateTypeId ?? 0);

        // With no previous state, only a rule with an empty From list can match.
        if (previousStateTypeId == null)
            return toOk && fromList.Count == 0;

        return toOk && (fromList.Count == 0 || fromList.Contains(previousStateTypeId.Value));
    }

    /// <summary>
    /// ConditionCheckId holds a JSON list of condition rules. As with transitions, an absent or
    /// empty list passes, while unparsable JSON fails.
    /// </summary>
    private bool EvaluateConditionGroup(TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent)
    {
        var conditions = config.ConditionCheckId;

        if (string.IsNullOrEmpty(conditions))
            return true;

        try
        {
            var rules = JsonConvert.DeserializeObject<List<ConditionRule>>(conditions);

            if (rules == null || rules.Count == 0)
                return true;

            return EvaluateConditionRules(rules, triggerEvent, config.Id);
        }
        catch (JsonException ex)
        {
            _logger.Warning("Config {ConfigId}: failed to parse condition JSON: {Error}",
                config.Id, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The rules are folded left to right with no operator precedence, and a rule's Connector joins
    /// it to the next evaluated rule. For rules A(true, OR), B(false, AND) and C(false), the steps
    /// are true OR false giving true, then true AND false giving false. If no rule is evaluated,
    /// the result is true.
    /// </summary>
    private bool EvaluateConditionRules(List<ConditionRule> rules, ModuleTriggerEventDto triggerEvent, int configId)
    {
        bool? result = null;
        var connector = "AND";

        foreach (var rule in rules)
        {
            // A rule without CheckId or Operator is skipped. Its connector still replaces the
            // pending one, which lets it change how the neighbouring rules combine.
            if (string.IsNullOrEmpty(rule.CheckId) || string.IsNullOrEmpty(rule.Operator))
            {
                if (!string.IsNullOrEmpty(rule.Connector))
                    connector = rule.Connector.ToUpperInvariant();
                continue;
            }

            var actual = ReadCheckValue(triggerEvent.SourceChecksJson, rule.SectionId, rule.CheckId);
            var conditionMet = EvaluateOperator(rule.Operator, actual, rule.Value);

            _logger.Information("Config {ConfigId}: condition rule evaluated. CheckId={CheckId}, Operator={Op}, Expected={Expected}, Actual={Actual}, Result={Result}",
                configId, rule.CheckId, rule.Operator, rule.Value, actual, conditionMet);

            // The first evaluated rule seeds the result, so whatever connector precedes it is
            // ignored.
            result = result is null
                ? conditionMet
                : (connector == "OR" ? (result.Value || conditionMet) : (result.Value && conditionMet));

            // The connector resets to AND after each evaluated rule that names none, so an OR
            // never carries over past the next rule.
            if (!string.IsNullOrEmpty(rule.Connector))
                connector = rule.Connector.ToUpperInvariant();
            else
                connector = "AND";
        }

        return result ?? true;
    }

    /// <summary>
    /// The payload may be an object with a Sections array or a bare array of sections. A null
    /// sectionId searches every section and returns the first check whose Id matches
    /// case-insensitively. Any parse or shape error is logged, and the method then returns null.
    /// </summary>
    private string? ReadCheckValue(string? checksJson, int? sectionId, string? checkId)
    {
        if (string.IsNullOrEmpty(checksJson) || string.IsNullOrEmpty(checkId))
            return null;

        try
        {
            var payload = JToken.Parse(checksJson);
            JArray? checks = null;

            if (payload is JObject obj && obj["Sections"] is JArray sections)
            {
                checks = sections;
            }
            else if (payload is JArray array)
            {
                checks = array;
            }

            if (checks is not null)
            {
                foreach (var section in checks)
                {
                    // SectionId is preferred over Id. A section with neither yields null, which
                    // never equals the requested id, so that section is skipped.
                    if (sectionId.HasValue &&
                        (section["SectionId"]?.Value<int?>() ?? section["Id"]?.Value<int?>()) != sectionId.Value)
                        continue;

                    var sectionChecks = section["Checks"] as JArray;
                    if (sectionChecks is null) continue;

                    foreach (var check in sectionChecks)
                    {
                        var id = check["Id"]?.ToString();
                        if (!string.Equals(id, checkId, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var value = check["Value"];
                        // Choice answers stored as objects are reported as OptionText, falling
                        // back to OptionId.
                        if (value is JObject valueObj)
                            return valueObj["OptionText"]?.ToString() ?? valueObj["OptionId"]?.ToString();

                        return value?.ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to parse Checks JSON: {Error}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Comparisons ignore case, and "equals" treats two nulls as equal. For "in", expected "Yes,
    /// No" with actual "no" is true, because entries are split on commas and trimmed. "not_in" with
    /// a null expected list is true, and any unknown operator evaluates to false.
    /// </summary>
    private bool EvaluateOperator(string op, string? actual, string? expected)
    {
        return op.ToLower() switch
        {
            "equals"    => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            "not_equals"=> !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            "in"        => expected != null && expected.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                            .Any(v => string.Equals(v, actual, StringComparison.OrdinalIgnoreCase)),
            "not_in"    => expected == null || !expected.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                             .Any(v => string.Equals(v, actual, StringComparison.OrdinalIgnoreCase)),
            "is_set"    => !string.IsNullOrEmpty(actual),
            "is_empty"  => string.IsNullOrEmpty(actual),
            _           => false
        };
    }
}

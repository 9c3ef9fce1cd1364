/*
 * Exercises the pure rules without the database or the fixture: transition and condition
 * evaluation through TriggerEvaluationService, target check mapping through CheckMappingHelper,
 * and the backoff delays of NsqEventRetryPolicy. Every evaluation runs against the same source
 * checks JSON and, unless a test says otherwise, a move from state 1 to state 2.
 */
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Policies;
using TELMEVO.ModuleTriggerEngine.Services;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>The rules a config's transition and condition JSON are read by, the target check mapping, and the retry delays.</summary>
public class RuleTests
{
    /// <summary>
    /// One section, id 2, holding an option check with text High, a text check North and an empty
    /// note, so each operator has a case to hit.
    /// </summary>
    private const string Checks = """
        {"Sections":[{"SectionId":2,"Checks":[{"Id":"severity","Value":{"OptionId":"9","OptionText":"High"}},{"Id":"area","Value":"North"},{"Id":"note","Value":""}]}]}
        """;

    /// <summary>
    /// Builds a config carrying only the two JSON rules, so null leaves that rule set out of the
    /// result.
    /// </summary>
    private static bool Evaluate(string? transitions, string? conditions, int? previous = 1, int? next = 2)
        => new TriggerEvaluationService(Serilog.Log.Logger).EvaluateConditions(
            new TriggerConfigEntity { Id = 1, TriggerFromStatusId = transitions, ConditionCheckId = conditions },
            new ModuleTriggerEventDto { PreviousStateTypeId = previous, NewStateTypeId = next, SourceChecksJson = Checks });

    /// <summary>
    /// With 1 to 2, the second row matches through its second rule, so an empty to list matches any
    /// new state; unparsable JSON gives false.
    /// </summary>
    [Theory]
    [InlineData("""[{"from":[1],"to":[2]}]""", true)]
    [InlineData("""[{"from":[3],"to":[2]},{"from":[1],"to":[]}]""", true)]
    [InlineData("""[{"from":[1],"to":[3]}]""", false)]
    [InlineData("""[{"from":[3],"to":[2]}]""", false)]
    [InlineData("not json", false)]
    public void Transition_matches_when_any_rule_names_both_states(string transitions, bool expected)
        => Assert.Equal(expected, Evaluate(transitions, null));

    /// <summary>
    /// With no previous state, a rule naming from state 3 fails, while an empty from list still
    /// matches.
    /// </summary>
    [Theory]
    [InlineData("""[{"from":[3],"to":[2]}]""", false)]
    [InlineData("""[{"from":[],"to":[2]}]""", true)]
    public void Without_a_previous_state_only_a_rule_with_no_from_list_matches(string transitions, bool expected)
        => Assert.Equal(expected, Evaluate(transitions, null, previous: null));

    /// <summary>
    /// equals matches High given high; section 1 does not exist; in splits the comma list; OR on a
    /// rule joins it to the next, otherwise rules join by AND; the unknown like gives false.
    /// </summary>
    [Theory]
    [InlineData("""[{"sectionId":2,"checkId":"severity","operator":"equals","value":"high"}]""", true)]
    [InlineData("""[{"sectionId":1,"checkId":"severity","operator":"is_set"}]""", false)]
    [InlineData("""[{"checkId":"area","operator":"in","value":"South, North"}]""", true)]
    [InlineData("""[{"checkId":"area","operator":"not_in","value":"North"}]""", false)]
    [InlineData("""[{"checkId":"note","operator":"is_empty"}]""", true)]
    [InlineData("""[{"checkId":"area","operator":"equals","value":"South","connector":"OR"},{"checkId":"severity","operator":"equals","value":"High"}]""", true)]
    [InlineData("""[{"checkId":"area","operator":"equals","value":"South"},{"checkId":"severity","operator":"equals","value":"High"}]""", false)]
    [InlineData("""[{"checkId":"area","operator":"like","value":"North"}]""", false)]
    public void Condition_rules_fold_left_to_right_over_the_source_checks(string conditions, bool expected)
        => Assert.Equal(expected, Evaluate(null, conditions));

    /// <summary>
    /// The section id is null, so the key check:2:area matches through the section's Id of 2.
    /// </summary>
    [Fact]
    public void A_null_section_id_falls_back_to_the_id_when_mapping_target_checks()
        => Assert.Contains("\"Value\":\"North\"", new CheckMappingHelper(Serilog.Log.Logger).ResolveTargetChecksJson(
            """{"Sections":[{"SectionId":null,"Id":2,"Checks":[{"Id":"area"}]}]}""", new() { ["check:2:area"] = "North" }));

    /// <summary>
    /// Delay is 5 seconds doubled per attempt: 5, 10, 20, then 40 is capped at 30.
    /// </summary>
    [Fact]
    public void Retry_delay_doubles_per_attempt_up_to_the_cap()
        => Assert.Equal([5, 10, 20, 30],
            new[] { 1, 2, 3, 4 }.Select(a => NsqEventRetryPolicy.ExponentialBackoff(a, 5, 30).TotalSeconds));
}

/*
 * JSON shapes for trigger conditions. One is a transition rule listing allowed from and to state
 * ids. The other is a check rule that compares a section's check value with an operator, chained
 * to the next rule by a connector.
 */
using Newtonsoft.Json;

namespace TELMEVO.ModuleTriggerEngine.Entities.Models
{
    public class TransitionRule
    {
        [JsonProperty("from")]
        public List<int>? From { get; set; }

        [JsonProperty("to")]
        public List<int>? To { get; set; }
    }

    public class ConditionRule
    {
        [JsonProperty("sectionId")]
        public int? SectionId { get; set; }

        [JsonProperty("checkId")]
        public string? CheckId { get; set; }

        [JsonProperty("operator")]
        public string? Operator { get; set; }

        [JsonProperty("value")]
        public string? Value { get; set; }

        [JsonProperty("connector")]
        public string? Connector { get; set; }
    }
}

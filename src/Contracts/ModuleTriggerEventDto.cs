/*
 * Describes one module event that may fire triggers: the organisation, source module and record,
 * the acting user, an optional state change, check data as a JSON string, flat column values and a
 * callback URL.
 */
using System.Collections.Generic;

namespace TELMEVO.ModuleTriggerEngine.Contracts
{
    public class ModuleTriggerEventDto
    {
        public int OrgId { get; set; }
        public int SourceModuleId { get; set; }
        public int SourceRecordId { get; set; }  
        public string TriggerEvent { get; set; } = null!;
        public int CurrentUserId { get; set; }
         public int? PreviousStateTypeId { get; set; }
         public int? NewStateTypeId { get; set; }
        public int? SourceModuleTypeId { get; set; }
        public string? SourceChecksJson { get; set; }
        public Dictionary<string, string> SourceDbColumns { get; set; } = new Dictionary<string, string>();
        public string? CallbackUrl { get; set; }
    }
}

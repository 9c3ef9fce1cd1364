/*
 * Maps one execution log row: which config ran for which source record and event, the target
 * module and record, the action, any target state change, and the outcome with its time and user.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.ModuleTriggerEngine.Entities.Models
{
    [Table("module_trigger_execution_logs")]
    public class TriggerExecutionLogEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [Column("trigger_config_id")]
        public int TriggerConfigId { get; set; }

        [Column("organisation_id")]
        public int OrganisationId { get; set; }

        [Column("source_module_id")]
        public int SourceModuleId { get; set; }

        [Column("source_record_id")]
        public int SourceRecordId { get; set; }

        [Column("trigger_event")]
        public string TriggerEvent { get; set; } = null!;

        [Column("target_module_id")]
        public int TargetModuleId { get; set; }

        /// <summary>
        /// Nullable, so a row can be written when no target record id is known.
        /// </summary>
        [Column("target_record_id")]
        public int? TargetRecordId { get; set; }

        [Column("action_type")]
        public string ActionType { get; set; } = TriggerActionTypes.CreateRecord;

        [Column("source_message_id")]
        public string? SourceMessageId { get; set; }

        /// <summary>
        /// Both target state type ids are nullable, so runs that change no state can leave them
        /// empty.
        /// </summary>
        [Column("previous_target_state_type_id")]
        public int? PreviousTargetStateTypeId { get; set; }

        [Column("new_target_state_type_id")]
        public int? NewTargetStateTypeId { get; set; }

        /// <summary>
        /// Free text with no allowed values enforced here; the failure reason beside it is
        /// optional.
        /// </summary>
        [Column("execution_status")]
        public string ExecutionStatus { get; set; } = null!;

        [Column("failure_reason")]
        public string? FailureReason { get; set; }

        [Column("executed_on")]
        public DateTime ExecutedOn { get; set; }

        [Column("executed_by")]
        public int ExecutedBy { get; set; }
    }
}

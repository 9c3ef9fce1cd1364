/*
 * Maps one trigger configuration row. It holds the organisation, the source module and event that
 * fire it, optional status and check conditions, the target module, reverse-association settings
 * and the action to take.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.ModuleTriggerEngine.Entities.Models
{
    [Table("org_module_trigger_configs")]
    public class TriggerConfigEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [Column("organisation_id")]
        public int OrganisationId { get; set; }

        [Column("name")]
        public string Name { get; set; } = null!;

        [Column("source_module_id")]
        public int SourceModuleId { get; set; }

        [Column("trigger_event")]
        public string TriggerEvent { get; set; } = null!;

        [Column("source_module_type_id")]
        public int? SourceModuleTypeId { get; set; }

        /// <summary>
        /// From and to status ids are stored as strings, not ints, so any conversion to state type
        /// ids happens outside this class.
        /// </summary>
        [Column("trigger_from_status_id")]
        public string? TriggerFromStatusId { get; set; }

        [Column("trigger_to_status_id")]
        public string? TriggerToStatusId { get; set; }

        [Column("condition_section_id")]
        public int? ConditionSectionId { get; set; }

        /// <summary>
        /// The check id is a string while the section id is numeric, the same split as in
        /// ConditionRule's JSON fields.
        /// </summary>
        [Column("condition_check_id")]
        public string? ConditionCheckId { get; set; }

        [Column("condition_operator")]
        public string? ConditionOperator { get; set; }

        [Column("condition_value")]
        public string? ConditionValue { get; set; }

        [Column("target_module_id")]
        public int TargetModuleId { get; set; }

        [Column("target_module_type_id")]
        public int? TargetModuleTypeId { get; set; }

        [Column("status")]
        public int Status { get; set; }

        [Column("enable_reverse_association")]
        public bool EnableReverseAssociation { get; set; }

        [Column("reverse_section_id")]
        public int? ReverseSectionId { get; set; }

        [Column("reverse_check_id")]
        public string? ReverseCheckId { get; set; }

        /// <summary>
        /// Defaults to TriggerActionTypes.CreateRecord, so an entity built in code without setting
        /// it is a create action. Rows read from the table carry their stored value.
        /// </summary>
        [Column("action_type")]
        public string ActionType { get; set; } = TriggerActionTypes.CreateRecord;
    }
}

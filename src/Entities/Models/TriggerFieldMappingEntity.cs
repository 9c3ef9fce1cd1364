/*
 * Maps one field mapping of a trigger config. Type strings on each side sit beside nullable fields
 * for a database column or a section check, plus a static value on the source side, all tied to a
 * config by its id. It also holds the action type names.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.ModuleTriggerEngine.Entities.Models
{
    [Table("org_module_trigger_field_mappings")]
    public class TriggerFieldMappingEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [Column("trigger_config_id")]
        public int TriggerConfigId { get; set; }

        [Column("source_type")]
        public string SourceType { get; set; } = null!;

        [Column("source_db_column")]
        public string? SourceDbColumn { get; set; }

        [Column("source_section_id")]
        public int? SourceSectionId { get; set; }

        [Column("source_check_id")]
        public string? SourceCheckId { get; set; }

        [Column("source_static_value")]
        public string? SourceStaticValue { get; set; }

        [Column("target_type")]
        public string TargetType { get; set; } = null!;

        [Column("target_db_column")]
        public string? TargetDbColumn { get; set; }

        [Column("target_section_id")]
        public int? TargetSectionId { get; set; }

        [Column("target_check_id")]
        public string? TargetCheckId { get; set; }

        [Column("status")]
        public int Status { get; set; }
    }

    /// <summary>
    /// String constants used by TriggerConfigEntity.ActionType and
    /// TriggerExecutionLogEntity.ActionType; both entities default to CreateRecord.
    /// </summary>
    public static class TriggerActionTypes
    {
        public const string CreateRecord = "create_record";
        public const string UpdateStatus = "update_status";
    }
}

/*
 * Maps one status mapping row, which ties a trigger config to a pair of state type ids, one for
 * the source side and one for the target side, with an int status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.ModuleTriggerEngine.Entities.Models
{
    [Table("org_module_trigger_status_mappings")]
    public class TriggerStatusMappingEntity
    {
        [Key]
        [Column("id")]
        public int Id { get; set; }

        [Column("trigger_config_id")]
        public int TriggerConfigId { get; set; }

        [Column("source_state_type_id")]
        public int SourceStateTypeId { get; set; }

        [Column("target_state_type_id")]
        public int TargetStateTypeId { get; set; }

        [Column("status")]
        public int Status { get; set; }
    }
}

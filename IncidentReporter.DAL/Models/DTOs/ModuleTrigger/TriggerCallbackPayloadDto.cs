/*
 * Callback body giving a trigger run's status, its target record, its config and execution-log
 * ids, and any failure reason.
 */
namespace IncidentReporter.DAL.Models.DTOs.ModuleTrigger;

public class TriggerCallbackPayloadDto
{
    public string? Status { get; set; }
    public int? TargetRecordId { get; set; }
    public int TriggerConfigId { get; set; }
    public int ExecutionLogId { get; set; }
    public string? FailureReason { get; set; }
}

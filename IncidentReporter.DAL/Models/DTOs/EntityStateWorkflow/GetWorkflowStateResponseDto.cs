/*
 * One workflow state: its name, type id, order, and the trigger that starts it.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class GetWorkflowStateResponseDto
{
    public string? StateName { get; set; }
    public int? TypeId { get; set; }
    public int StateOrder { get; set; }
    public string? StartTrigger { get; set; }
}

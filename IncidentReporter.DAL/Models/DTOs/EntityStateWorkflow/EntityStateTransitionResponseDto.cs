/*
 * Result of a transition request: a success flag or error text, the new state name and type id,
 * and the notifications to send.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class EntityStateTransitionResponseDto
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public string? NewState { get; set; }
    public int? NewStateTypeId { get; set; }
    public List<WorkflowTransitionNotificationDto>? Notifications { get; set; }
}

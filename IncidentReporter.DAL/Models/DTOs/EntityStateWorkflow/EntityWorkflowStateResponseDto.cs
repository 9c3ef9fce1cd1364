/*
 * Generic wrapper that pairs a payload of type T with a message.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class EntityWorkflowStateResponseDto<T>
{
    public T? Data { get; set; }
    public string? Message { get; set; }
}

/*
 * Request to move an entity through its workflow: dimension values by name, the entity's module,
 * the user and roles, the trigger, and static actor ids by key.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class EntityStateTransitionRequestDto
{
    public Dictionary<string, List<string>>? Dimensions { get; set; }
    public StatefulEntityDto? Entity { get; set; }
    public UserContextDto? User { get; set; }
    public string? Trigger { get; set; }
    public Dictionary<string, List<int>>? StaticActors { get; set; }
}

/*
 * Request to set a module record's state type id, with who changed it, the trigger name, a history
 * comment, and whether to skip if it is already in that state.
 */
namespace IncidentReporter.DAL.Models.DTOs.ModuleStatus;

public class UpdateModuleStatusRequestDto
{
    public int NewStateTypeId { get; set; }
    public int ModifiedBy { get; set; }
    public string? TriggerName { get; set; }
    public bool SkipWhenAlreadyInState { get; set; }
    public string? HistoryComment { get; set; }
}

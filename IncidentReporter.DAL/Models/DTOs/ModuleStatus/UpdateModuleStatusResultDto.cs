/*
 * Whether a status update happened, a message, and the previous state type id.
 */
namespace IncidentReporter.DAL.Models.DTOs.ModuleStatus;

public class UpdateModuleStatusResultDto
{
    public bool Updated { get; set; }
    public string? Message { get; set; }
    public int? PreviousStateTypeId { get; set; }
}

/*
 * Identifies a workflow entity only by its module id.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class StatefulEntityDto
{
    public int ModuleId { get; set; }
}

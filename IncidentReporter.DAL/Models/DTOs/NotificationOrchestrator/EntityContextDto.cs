/*
 * Named string parameters that describe the entity a notification concerns.
 */
namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;

public class EntityContextDto
{
    public Dictionary<string, string>? Parameters { get; set; }
}

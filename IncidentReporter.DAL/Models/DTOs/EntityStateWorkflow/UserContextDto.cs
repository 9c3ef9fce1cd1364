/*
 * A user id together with that user's role ids.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class UserContextDto
{
    public int UserId { get; set; }
    public List<int>? Roles { get; set; }
}

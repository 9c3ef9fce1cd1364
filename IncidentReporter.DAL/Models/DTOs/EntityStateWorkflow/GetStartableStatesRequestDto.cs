/*
 * Asks which workflow states a user with these role ids can start under the given dimensions.
 */
namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

public class GetStartableStatesRequestDto
{
    public int UserId { get; set; }
    public List<int>? UserRoles { get; set; }
    public Dictionary<string, List<string>>? Dimensions { get; set; }
}

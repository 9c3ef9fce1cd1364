/*
 * Links a user to an organisation under a login id and uid.
 */
namespace IncidentReporter.DAL.Models;

public class UserLoginDBO
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int OrganisationId { get; set; }
    public string? UserUid { get; set; }
}

/*
 * One user's membership in an organisation: display name, photo, ids, an optional login id, role,
 * three enum statuses, and active and portal-user flags.
 */
namespace IncidentReporter.DAL.Models;

public class UserOrganisationDBO
{
    public string? DisplayName { get; set; }
    public string? Photo { get; set; }
    public int OrganisationId { get; set; }
    public int UserId { get; set; }
    public int? UserLoginId { get; set; }
    public Role Role { get; set; }
    public UserType UserType { get; set; }
    public VerificationStatus VerificationStatus { get; set; }
    public UserCreationSource UserCreationSource { get; set; }
    public bool IsActive { get; set; }
    public bool IsPortalUser { get; set; }
}

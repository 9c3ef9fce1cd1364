/*
 * Carries one nullable role id for a user.
 */
namespace IncidentReporter.DAL.Models;

public class UserAcmRoleDBO
{
    public int? AcmRoleId { get; set; }
}

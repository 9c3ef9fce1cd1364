/*
 * Carries a single non-nullable company id for a user.
 */
namespace IncidentReporter.DAL.Models;

public class UserCompanyDBO
{
    public int CompanyId { get; set; }
}

/*
 * Nullable user fields: first and last name, mobile number with country code, country id and uid.
 */
namespace IncidentReporter.DAL.Models;

public class UserDBO
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? MobileNumber { get; set; }
    public string? CountryCode { get; set; }
    public int? CountryId { get; set; }
    public string? UserUid { get; set; }
}

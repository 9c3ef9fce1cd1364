/*
 * An organisation's short code and its additional settings held as one string.
 */
namespace IncidentReporter.DAL.Models;

public class OrganisationDBO
{
    public string? OrganisationShortCode { get; set; }
    public string? AdditionalSettings { get; set; }
}

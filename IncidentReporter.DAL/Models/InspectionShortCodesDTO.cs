/*
 * Organisation, site and inspection type short codes carried in one object.
 */
namespace IncidentReporter.DAL.Models;

public class InspectionShortCodesDTO
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? InspectionTypeShortCode { get; set; }
}

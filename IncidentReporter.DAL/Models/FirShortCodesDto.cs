/*
 * Organisation, site and category short codes for a FIR.
 */
namespace IncidentReporter.DAL.Models;

public class FirShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? CategoryShortCode { get; set; }
}

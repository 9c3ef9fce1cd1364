/*
 * Carries the organisation, site and breakdown maintenance type short codes in one object.
 */
namespace IncidentReporter.DAL.Models;

public class BreakdownMaintenanceShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? BreakdownMaintenanceTypeShortCode { get; set; }
}

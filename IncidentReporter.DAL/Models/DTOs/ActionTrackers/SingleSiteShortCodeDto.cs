/*
 * Organisation, single site and action tracker category short codes in one object.
 */
namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers;

public class SingleSiteShortCodeDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? ActionTrackerCategoryShortCode { get; set; }
}

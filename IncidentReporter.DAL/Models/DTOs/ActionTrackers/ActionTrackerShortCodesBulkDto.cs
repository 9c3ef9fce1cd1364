/*
 * Organisation and category short codes, with one site short code per site id; a site's code may
 * be null.
 */
namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers;

public class ActionTrackerShortCodesBulkDto
{
    public string? OrganisationShortCode { get; set; }
    public string? ActionTrackerCategoryShortCode { get; set; }
    public Dictionary<int, string?> SiteShortCodes { get; set; }
}

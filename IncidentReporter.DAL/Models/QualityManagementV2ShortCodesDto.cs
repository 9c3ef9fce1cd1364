/*
 * Organisation, site and category short codes for a quality management record.
 */
namespace IncidentReporter.DAL.Models;

public class QualityManagementV2ShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? CategoryShortCode { get; set; }
}

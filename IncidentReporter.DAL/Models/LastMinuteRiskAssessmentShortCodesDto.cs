/*
 * Organisation, site and last minute risk assessment type short codes in one object.
 */
namespace IncidentReporter.DAL.Models;

public class LastMinuteRiskAssessmentShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? LastMinuteRiskAssessmentTypeShortCode { get; set; }
}

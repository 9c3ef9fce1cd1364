/*
 * Organisation, site and LOTO execution type short codes carried in one object.
 */
namespace IncidentReporter.DAL.Models;

public class LotoExecutionShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? LotoExecutionTypeShortCode { get; set; }
}

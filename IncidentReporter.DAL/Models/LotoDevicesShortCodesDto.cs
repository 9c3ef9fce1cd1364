/*
 * Organisation, site and LOTO devices type short codes carried in one object.
 */
namespace IncidentReporter.DAL.Models;

public class LotoDevicesShortCodesDto
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? LotoDevicesTypeShortCode { get; set; }
}

/*
 * Three nullable short codes: organisation, site and work permit type.
 */
namespace IncidentReporter.DAL.Models;

public class WorkPermitShortCodesDTO
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
    public string? WorkPermitTypeShortCode { get; set; }
}

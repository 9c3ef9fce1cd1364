/*
 * Pair of nullable short codes, one for an organisation and one for a site.
 */
namespace IncidentReporter.DAL.Models;

public class ShortCodeDTO
{
    public string? OrganisationShortCode { get; set; }
    public string? SiteShortCode { get; set; }
}

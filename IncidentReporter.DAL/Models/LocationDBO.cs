/*
 * Carries only a site's short code, read from a location.
 */
namespace IncidentReporter.DAL.Models;

public class LocationDBO
{
    public string? SiteShortCode { get; set; }
}

/*
 * An organisation's page flags, held as a single string.
 */
namespace IncidentReporter.DAL.Models;

public class OrganisationPreferencesDBO
{
    public string? PageFlags { get; set; }
}

/*
 * Nullable list of attribute names plus a nullable separator for UID formatting.
 */
namespace IncidentReporter.DAL.Models;

public class WorkPermitUIDFormatOptions
{
    public List<string>? Attributes { get; set; }
    public string? Separator { get; set; }
}

/*
 * FIR UID format settings: attributes, optional attributes and separator.
 */
namespace IncidentReporter.DAL.Models;

public class FirUidFormatOptions
{
    public List<string>? Attributes { get; set; }
    public string? Separator { get; set; }
    public List<string>? OptionalAttributes { get; set; }
}

/*
 * A FIR's checks as an unparsed string, together with its timestamp.
 */
namespace IncidentReporter.DAL.Models;

public class FirDetailsDto
{
    public string? ChecksString { get; set; }
    public DateTime? FirTimestamp { get; set; }
}

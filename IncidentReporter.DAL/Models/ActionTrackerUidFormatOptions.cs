/*
 * UID format settings for action trackers: attribute names, optional attribute names and a
 * separator.
 */
namespace IncidentReporter.DAL.Models;

public class ActionTrackerUidFormatOptions
{
    public List<string>? Attributes { get; set; }
    public string? Separator { get; set; }
    public List<string>? OptionalAttributes { get; set; }
}

/*
 * Main row of an action tracker: organisation, site and category ids, UID, reporter, workflow
 * state name and type id, timestamp, due date, priority, status and audit fields.
 */
namespace IncidentReporter.DAL.Models;

public class ActionTrackersDbo
{
    public int OrganisationId { get; set; }
    public int SiteId { get; set; }
    public int CategoryId { get; set; }
    public string? Uid { get; set; }
    public int ReportedBy { get; set; }
    public string? ActionTrackerState { get; set; }
    public int? ActionTrackerStateTypeId { get; set; }
    public DateTime? ActionTrackerTimestamp { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// Nullable; the enum runs from 1 (Low) to 4 (Critical), so 0 is not a named value.
    /// </summary>
    public IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums.ActionTrackerPriority? Priority { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

namespace IncidentReporter.DAL.Models;

/// <summary>
/// Main row of a safety alert: organisation, site and category ids, UID, description, alert state
/// name and type id, reporter, alert time, due date, a RecordStatus and created/modified audit
/// fields.
/// </summary>
public class SafetyAlertsDbo
{
    public int OrganisationId { get; set; }
    public int SiteId { get; set; }
    public int CategoryId { get; set; }
    public string? Uid { get; set; }
    public string? Description { get; set; }
    public string? AlertState { get; set; }
    public int? AlertStateTypeId { get; set; }
    public int ReportedBy { get; set; }
    public DateTime? AlertTimestamp { get; set; }
    public DateTime? DueDate { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

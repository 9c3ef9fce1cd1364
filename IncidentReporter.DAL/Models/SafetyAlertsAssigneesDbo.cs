namespace IncidentReporter.DAL.Models;

/// <summary>
/// Links one safety alert to one assigned user id, with a record status and created/modified audit
/// fields; it has no organisation id.
/// </summary>
public class SafetyAlertsAssigneesDbo
{
    public int SafetyAlertId { get; set; }
    public int AssignedTo { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

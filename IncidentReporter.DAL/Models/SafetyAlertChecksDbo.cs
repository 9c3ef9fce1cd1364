/*
 * Checks row of one safety alert: three check text fields, a transition-history text field, a
 * RecordStatus, and who created or last modified it and when.
 */
namespace IncidentReporter.DAL.Models;

public class SafetyAlertChecksDbo
{
    public int SafetyAlertId { get; set; }
    public int OrganisationId { get; set; }
    public string? Checks { get; set; }
    public string? ActionChecks { get; set; }
    public string? ListPageChecks { get; set; }
    public string? TransitionHistory { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

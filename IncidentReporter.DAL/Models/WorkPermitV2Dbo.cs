/*
 * Work permit header row: organisation and site ids, nullable uid and due date, required start and
 * end dates, state name with optional type id, record status, and created and modified audit
 * fields.
 */
namespace IncidentReporter.DAL.Models;

public class WorkPermitV2Dbo
{
    public int OrganisationId { get; set; }
    public int SiteId { get; set; }
    public string? Uid { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string? WorkPermitState { get; set; }
    public int? WorkPermitStateTypeId { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

/*
 * Main row of a FIR: organisation, site and category ids, UID, workflow state name and type id,
 * the FIR timestamp, a RecordStatus and audit fields.
 */
namespace IncidentReporter.DAL.Models;

public class FirDbo
{
    public int OrganisationId { get; set; }
    public int SiteId { get; set; }
    public int CategoryId { get; set; }
    public string? Uid { get; set; }
    public string? FirState { get; set; }
    public int? FirStateTypeId { get; set; }
    public DateTime? FirTimestamp { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

/*
 * Main row of an investigation: organisation, site and category ids, its UID (named
 * InvestigationUid here), workflow state name and type id, a RecordStatus and audit fields.
 */
namespace IncidentReporter.DAL.Models;

public class InvestigationDbo
{
    public int OrganisationId { get; set; }
    public int SiteId { get; set; }
    public int CategoryId { get; set; }
    public string? InvestigationUid { get; set; }
    public string? InvestigationState { get; set; }
    public int? InvestigationStateTypeId { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

/*
 * Joins a work permit to one category id, with record status and created and modified audit
 * fields.
 */
namespace IncidentReporter.DAL.Models;

public class WorkPermitV2JobTypeDbo
{
    public int WorkPermitId { get; set; }
    public int CategoryId { get; set; }
    public RecordStatus Status { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

/*
 * A user's place in a batch, with course status as text and status as a plain int instead of the
 * RecordStatus enum.
 */
namespace IncidentReporter.DAL.Models;

public class BatchParticipantsDBO
{
    public int BatchId { get; set; }
    public int UserId { get; set; }
    public string? ParticipantCourseStatus { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public int Status { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

/*
 * Carries only the id of a default course batch.
 */
namespace IncidentReporter.DAL.Models;

public class PwaDefaultCourseBatchDBO
{
    public int TrainingBatchId { get; set; }
}

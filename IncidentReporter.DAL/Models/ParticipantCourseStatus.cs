/*
 * Course progress of a participant; Planned is 0 and Completed is 1.
 */
namespace IncidentReporter.DAL.Models;

public enum ParticipantCourseStatus
{
    Planned,
    Completed,
}

/*
 * Priority levels numbered 1 to 4; no member has value 0.
 */
namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;

public enum ActionTrackerPriority
{
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}

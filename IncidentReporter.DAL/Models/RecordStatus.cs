namespace IncidentReporter.DAL.Models;

/// <summary>
/// Stored in status columns, where 1 = active. A new action tracker starts Incomplete and is a live row,
/// so also 1.
/// </summary>
public enum RecordStatus
{
    Active = 1,
    ACTIVE = Active,
    Activated = Active,
    Incomplete = Active,
}

namespace IncidentReporter.DAL.Models;

public enum RecordStatus
{
    Incomplete,
    Active,
    Activated,
    ACTIVE,
}

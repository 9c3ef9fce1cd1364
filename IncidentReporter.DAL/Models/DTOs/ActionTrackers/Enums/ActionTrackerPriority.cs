namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;

public enum ActionTrackerPriority
{

}

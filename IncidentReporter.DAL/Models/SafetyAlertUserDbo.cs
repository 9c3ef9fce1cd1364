/*
 * Carries only a user's name for a safety alert.
 */
namespace IncidentReporter.DAL.Models;

public class SafetyAlertUserDbo
{
    public string UserName { get; set; }
}

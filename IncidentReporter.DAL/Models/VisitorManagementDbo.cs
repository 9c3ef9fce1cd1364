/*
 * Holds one nullable visitor user id and nothing else.
 */
namespace IncidentReporter.DAL.Models;

public class VisitorManagementDbo
{
    public int? VisitorUserId { get; set; }
}

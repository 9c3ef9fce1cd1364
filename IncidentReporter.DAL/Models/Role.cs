/*
 * Role names; Visitor is the only member, with value 0.
 */
namespace IncidentReporter.DAL.Models;

public enum Role
{
    Visitor,
}

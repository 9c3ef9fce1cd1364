/*
 * Enum with one member, Visitor, which types UserOrganisationDBO's user type.
 */
namespace IncidentReporter.DAL.Models;

public enum UserType
{
    Visitor,
}

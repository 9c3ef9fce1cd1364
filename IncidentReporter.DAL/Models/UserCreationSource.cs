/*
 * Enum with one member, Add, which types UserOrganisationDBO's creation source.
 */
namespace IncidentReporter.DAL.Models;

public enum UserCreationSource
{
    Add,
}

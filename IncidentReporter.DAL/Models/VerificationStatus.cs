/*
 * Enum with one member, PendingVerification, which types UserOrganisationDBO's verification
 * status.
 */
namespace IncidentReporter.DAL.Models;

public enum VerificationStatus
{
    PendingVerification,
}

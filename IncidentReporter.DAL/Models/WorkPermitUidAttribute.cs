/*
 * Six named parts for a work permit UID, from short codes to serial number.
 */
namespace IncidentReporter.DAL.Models;

public enum WorkPermitUidAttribute
{
    OrganisationShortCode,
    SiteShortCode,
    WP_TYPE_SHORT_CODE,
    Year,
    WP_SSC,
    ThreeDigitSerialNumber,
}

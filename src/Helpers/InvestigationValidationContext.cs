using IncidentReporter.DAL.Models;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// Result of validating a triggered investigation module against its routed organisation: the
    /// organisation, the matching site and the matching category (either of the last two may be null).
    /// </summary>
    public class InvestigationValidationContext
    {
        /// <summary>
        /// When this is false, Message explains why. Site and Category can still be null on success
        /// when nothing matched.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? Message { get; set; }
        public OrganisationDBO? Organisation { get; set; }
        public LocationDBO? Site { get; set; }
        public CategoryConfigurationsDbo? Category { get; set; }
        /// <summary>the triggered module's id</summary>
        public int ModuleId { get; set; }
    }

    /// <summary>
    /// The organisation, site and category short codes of an investigation.
    /// </summary>
    public class InvestigationShortCodesDto
    {
        /// <summary>
        /// Every short code is nullable, so callers must handle a missing organisation, site or
        /// category code.
        /// </summary>
        public string? OrganisationShortCode { get; set; }
        public string? SiteShortCode { get; set; }
        public string? CategoryShortCode { get; set; }
    }
}

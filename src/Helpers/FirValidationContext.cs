using IncidentReporter.DAL.Models;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// Result of validating a triggered FIR module against its routed organisation: the
    /// organisation, the matching site and the matching category (either of the last two may be null).
    /// </summary>
    public class FirValidationContext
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
}

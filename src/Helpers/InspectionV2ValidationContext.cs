using IncidentReporter.DAL.Models;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// Result of validating a triggered inspection-v2 module: the module id and the organisation, site and
    /// inspection-type short codes.
    /// </summary>
    public class InspectionV2ValidationContext
    {
        /// <summary>
        /// When this is false, ErrorMessage carries the reason and the remaining fields should not
        /// be relied on.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>the triggered module's id</summary>
        public int ModuleId { get; set; }
        /// <summary>
        /// These non-nullable strings have no initialiser, so they are null until a successful
        /// validation sets them.
        /// </summary>
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string InspectionTypeShortCode { get; set; }
    }
}

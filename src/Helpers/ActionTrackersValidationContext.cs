using IncidentReporter.DAL.Models.DTOs.ActionTrackers;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// Result of validating an action-tracker module's source: the module id and the source's short codes.
    /// </summary>
    public class ActionTrackersValidationContext
    {
        /// <summary>
        /// When this is false, ErrorMessage carries the reason and ShortCodes may never have been
        /// assigned.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>the triggered module's id</summary>
        public int ModuleId { get; set; }
        /// <summary>
        /// The null-forgiving default leaves this null until a successful validation assigns it.
        /// </summary>
        public SingleSiteShortCodeDto ShortCodes { get; set; } = null!;
    }
}

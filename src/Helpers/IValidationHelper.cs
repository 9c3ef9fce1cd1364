/*
 * Declares, for each of twelve record modules, a pair of async calls: one returns a
 * module-specific validation context for an org, with optional site and category ids, and one
 * produces a UID string for a new record. Every method takes the database connection string as an
 * argument, so each call names its own database. Most UID generators take a module-specific
 * short-codes DTO, while the safety-alert generator takes site and category ids instead.
 */
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Transactions;
namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// The two methods of a pair share no parameter beyond orgId and connectionString, so nothing
    /// in the signatures links a fetched context to the UID generated afterwards.
    /// </summary>
    public interface IValidationHelper
    {
        // Investigation methods
        Task<InvestigationValidationContext> GetInvestigationValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        /// <summary>
        /// Unlike the context lookup, this takes no site or category id, so only orgId and the
        /// InvestigationShortCodesDto are available to shape the UID.
        /// </summary>
        Task<string> GenerateInvestigationUidAsync(int orgId, InvestigationShortCodesDto shortCodes, string connectionString);

        // Safety Alert methods
        Task<SafetyAlertValidationContext> GetSafetyAlertValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        /// <summary>
        /// This is the only generator taking raw ids instead of a short-codes DTO: siteId may be
        /// null but categoryId is required, whereas the matching context lookup accepts a null
        /// categoryId.
        /// </summary>
        Task<string> GenerateSafetyAlertUidAsync(int orgId, int? siteId, int categoryId, string connectionString);

        // FIR methods
        Task<FirValidationContext> GetFirValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateFirUidAsync(int orgId, FirShortCodesDto shortCodes, string connectionString);

        // Breakdown Maintenance methods
        Task<BreakdownMaintenanceValidationContext> GetBreakdownMaintenanceValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateBreakdownMaintenanceUidAsync(int orgId, BreakdownMaintenanceShortCodesDto shortCodes, string connectionString);

        // Quality Management methods
        Task<QualityManagementValidationContext> GetQualityManagementValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateQualityManagementUidAsync(int orgId, QualityManagementV2ShortCodesDto shortCodes, string connectionString);


        // Pre-Startup Safety Review methods (v2)
        Task<PreStartupSafetyReviewValidationContext> GetPreStartupSafetyReviewValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        /// <summary>
        /// Takes the general ShortCodeDTO rather than a short-codes type named for this module.
        /// </summary>
        Task<string> GeneratePreStartupSafetyReviewUidAsync(int orgId, ShortCodeDTO shortCodes, string connectionString);

        // LOTO Devices methods
        Task<LotoDevicesValidationContext> GetLotoDevicesValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateLotoDevicesUidAsync(int orgId, LotoDevicesShortCodesDto shortCodes, string connectionString);

        // LOTO Execution methods
        Task<LotoExecutionValidationContext> GetLotoExecutionValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateLotoExecutionUidAsync(int orgId, LotoExecutionShortCodesDto shortCodes, string connectionString);

        // WorkPermit V2 methods
        Task<WorkPermitV2ValidationContext> GetWorkPermitV2ValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateWorkPermitV2UidAsync(int orgId, WorkPermitShortCodesDTO shortCodes, string connectionString);

        // LastMinuteRiskAssessment methods (v2)
        Task<LastMinuteRiskAssessmentValidationContext> GetLastMinuteRiskAssessmentValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateLastMinuteRiskAssessmentUidAsync(int orgId, LastMinuteRiskAssessmentShortCodesDto shortCodes, string connectionString);

        // Inspection V2 methods
        Task<InspectionV2ValidationContext> GetInspectionV2ValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        Task<string> GenerateInspectionV2UidAsync(int orgId, InspectionShortCodesDTO shortCodes, string connectionString);

        // Activity Tracker methods
        Task<ActionTrackersValidationContext> GetActionTrackersValidationContextAsync(int orgId, int? siteId, int? categoryId, string connectionString);
        /// <summary>
        /// Its short-codes type is the fully qualified SingleSiteShortCodeDto from the
        /// ActionTrackers DTO namespace, which this file does not import.
        /// </summary>
        Task<string> GenerateActionTrackerUidAsync(int orgId, IncidentReporter.DAL.Models.DTOs.ActionTrackers.SingleSiteShortCodeDto shortCodes, string connectionString);
    }
}

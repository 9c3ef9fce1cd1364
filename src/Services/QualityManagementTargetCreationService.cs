/*
 * Creates one Quality Management record and its checks row for an organisation when a trigger
 * targets the module whose id the constructor looks up by name. CreateRecordAsync reads site and
 * category from the resolved fields, validates them, gets the creator's initial workflow state,
 * and builds the UID from the organisation, site and category short codes held in the validation
 * context. The record, its checks row, which also stores the initial transition history as JSON,
 * and the module associations are written in one MySQL transaction. The audit entry follows Commit
 * and its failure only logs a warning. Failed validation, workflow start or insert, and any
 * exception, yield null.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;
using System.Data;
using Microsoft.Extensions.Configuration;

namespace TELMEVO.ModuleTriggerEngine.Services;

public class QualityManagementTargetCreationService : ITargetRecordCreationService
{
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly IValidationHelper _validationHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    /// <summary>
    /// Looked up once by module name at construction; CanHandle matches only this id, and
    /// associations are synced under it.
    /// </summary>
    private readonly int _qualityManagementModuleId;

    public QualityManagementTargetCreationService(
        ILogger logger,
        IConfiguration configuration,
        IWorkflowHelper workflowHelper,
        IValidationHelper validationHelper,
        ICheckMappingHelper checkMappingHelper,
        IDboMappingHelper dboMappingHelper)
    {
        _logger = logger;
        // An absent DBConnection entry yields an empty string, which every repository and helper
        // then receives.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _workflowHelper = workflowHelper;
        _validationHelper = validationHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;

        // Building the service queries the database for the module id.
        var taltetorRepo = new TaltetorRepo(_connectionString);
        _qualityManagementModuleId = taltetorRepo.GetAcmModuleIdByModuleName("Quality Management");
    }

    public bool CanHandle(int targetModuleId)
        => targetModuleId == _qualityManagementModuleId;

    /// <summary>
    /// Returns the id of the new Quality Management record, or null when any step fails.
    /// </summary>
    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        _logger.Information("Starting Quality Management record creation for OrgId={OrgId}", orgId);

        try
        {
            // A non-numeric value makes int.Parse throw, which the outer catch turns into null; a
            // missing key leaves the site null.
            int? siteId = resolvedFields.TryGetValue("db:site_id", out var sidStr) ? int.Parse(sidStr) : null;
            // targetModuleTypeId takes precedence: 4 with db:category_id "9" gives 4, null with
            // "9" gives 9, neither gives null.
            int? categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var catIdStr) ? int.Parse(catIdStr) : (int?)null);

            var context = await _validationHelper
                .GetQualityManagementValidationContextAsync(orgId, siteId, categoryId, _connectionString)
                .ConfigureAwait(false);

            if (!context.IsSuccess)
            {
                _logger.Error("Quality Management validation failed: {Message}", context.Message);
                return null;
            }

            var usersRepo = new UsersRepo(_connectionString);
            // Roles without an ACM role id are dropped, so the list can be empty.
            var userRoles = usersRepo.GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                .Where(r => r.AcmRoleId.HasValue).Select(r => r.AcmRoleId!.Value).ToList();

            // Only a known category reaches the workflow helper, e.g. 4 becomes {"CategoryTypeId":
            // ["4"]}; otherwise no fields are sent.
            var workflowFields = new Dictionary<string, List<string>>();
            if (categoryId.HasValue)
                workflowFields["CategoryTypeId"] = new List<string> { categoryId.Value.ToString() };

            var initialState = await _workflowHelper
                .InitializeWorkflowStateAsync(orgId, context.ModuleId, createdByUserId, userRoles, workflowFields)
                .ConfigureAwait(false);

            if (!initialState.IsSuccess)
            {
                _logger.Error("Quality Management workflow state initialization failed: {Message}", initialState.Message);
                return null;
            }

            // Short codes come from the validation context rather than a repository query; each is
            // null when its context object is null, and the UID helper receives that null.
            var qmShortCodes = new QualityManagementV2ShortCodesDto
            {
                OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                SiteShortCode = context.Site?.SiteShortCode,
                CategoryShortCode = context.Category?.ShortCode
            };

            var qmUid = await _validationHelper
                .GenerateQualityManagementUidAsync(orgId, qmShortCodes, _connectionString)
                .ConfigureAwait(false);

            // A single timestamp keeps the record, checks row, action checks and transition
            // history in agreement.
            var utcNow = DateTime.UtcNow;
            var qualityManagement = new QualityManagementV2Dbo
            {
                OrganisationId = orgId,
                SiteId = siteId!.Value,
                CategoryId = categoryId!.Value,
                Uid = qmUid,
                QualityManagementState = initialState.StateName,
                QualityManagementStateTypeId = initialState.StateTypeId,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            // Applied after the defaults, so any property the mapper fills from resolvedFields
            // overrides the value set above.
            _dboMappingHelper.MapResolvedFieldsToDbo(qualityManagement, resolvedFields);

            var auditUser = await usersRepo.GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
            // The creator's first kept role is recorded: roles [2, 6] give 2, an empty list gives
            // null.
            var currentUserAcmRoleId = userRoles.Count > 0 ? (int?)userRoles.First() : null;
            // This one object feeds both the checks row's history column and the audit entry;
            // WorkflowStateId is null for the initial "Create" state.
            var transitionHistory = new AuditLogTransitionHistoryDbo
            {
                StateName = initialState.StateName,
                WorkflowStateId = null,
                StateTypeId = initialState.StateTypeId,
                Trigger = "Create",
                UserId = createdByUserId,
                UserName = auditUser?.DisplayName,
                UserAcmRoleId = currentUserAcmRoleId,
                TransitionedAt = utcNow,
                CreatedByPicture = auditUser?.Photo
            };

            // Record, checks and associations all go through this connection and transaction, so
            // an exception before Commit commits none of them and the outer catch returns null.
            using var conn = new MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

            var qmRepo = new QualityManagementV2Repo(conn);
            int qmId = await qmRepo.InsertQualityManagementV2Async(qualityManagement, transaction).ConfigureAwait(false);

            // An id of zero or less is treated as a failed insert; rolling back here stops the
            // checks and associations from being written.
            if (qmId <= 0)
            {
                transaction.Rollback();
                _logger.Error("Failed to insert Quality Management record.");
                return null;
            }

            // This lookup uses its own connection outside the transaction; a missing configuration
            // passes null to the checks helper.
            var categoryConfigRepo = new CategoryConfigurationsRepo(_connectionString);
            var categoryConfig = await categoryConfigRepo
                .GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId!.Value)
                .ConfigureAwait(false);

            string checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);
            JToken? parsedChecksJson = null;
            // A parse failure is swallowed: the raw checks string is still stored, both derived
            // columns stay null, and the association sync gets null.
            try { parsedChecksJson = JToken.Parse(checksJson); } catch { /* non-fatal */ }

            string? actionChecksJson = null;
            string? listPageChecksJson = null;
            if (parsedChecksJson != null)
            {
                // Both derived columns are built from the one parsed token; the action checks also
                // stamp the creator, display name, initial state and timestamp.
                actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                    parsedChecksJson,
                    createdByUserId,
                    auditUser?.DisplayName,
                    initialState.StateName,
                    utcNow);
                listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(parsedChecksJson);
            }

            var qmChecksDbo = new QualityManagementChecksV2Dbo
            {
                QualityManagementId = qmId,
                OrganisationId = orgId,
                Checks = checksJson,
                ActionChecks = actionChecksJson,
                ListPageChecks = listPageChecksJson,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active,
                TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistory })
            };

            await qmRepo.InsertQualityManagementChecksV2Async(qmChecksDbo, transaction).ConfigureAwait(false);

            // Runs in the same transaction, tied to the new record id and the module id found at
            // construction.
            await ModuleAssociationHelper.SyncAssociationsAsync(
                    conn, transaction,
                    orgId, _qualityManagementModuleId, qmId, categoryId, parsedChecksJson, createdByUserId, false)
                .ConfigureAwait(false);

            // Once committed, the record stands even if auditing below fails.
            transaction.Commit();

            _logger.Information("Quality Management {QmId} created successfully (UID: {Uid})", qmId, qmUid);

            // Auditing is isolated: any error here is logged as a warning and the committed id is
            // still returned.
            try
            {
                // Re-parsed so a failure can be logged with the record id; the audit entry then
                // holds null Checks.
                JToken? parsedChecks = null;
                try { parsedChecks = JToken.Parse(checksJson); } catch (Exception parseEx)
                {
                    _logger.Warning(parseEx, "Failed to parse checksJson for audit log (Quality Management {QmId}).", qmId);
                }

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = qmId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogQualityManagementV2Dbo { Checks = parsedChecks },
                    CreatedBy = createdByUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                // Uses the connection string, not conn, so this insert runs outside the committed
                // transaction.
                var auditLogRepo = new AuditLogHistoryRepo(_connectionString);
                await auditLogRepo.InsertAuditLogRecordAsync(auditLog).ConfigureAwait(false);
            }
            catch (Exception auditEx)
            {
                _logger.Warning(auditEx, "Audit log insertion failed for Quality Management {QmId} (non-blocking)", qmId);
            }

            return qmId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating Quality Management record");
            return null;
        }
    }
}

/*
 * Creates a Last Minute Risk Assessment record from trigger-resolved fields, with its checks row
 * and module associations, in one MySQL transaction, then writes an audit log entry after commit.
 * CreateRecordAsync validates the site and category, gets the starting workflow state from the
 * creator's roles, generates a UID, and inserts record, checks and associations in that order on
 * one connection and transaction. The module id resolved once at construction serves CanHandle and
 * the association sync. Failures before commit return null, while an audit failure after commit is
 * only logged and the new id is still returned.
 */
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;
using Microsoft.Extensions.Configuration;

namespace TELMEVO.ModuleTriggerEngine.Services;


/// <summary>
/// Concrete implementation of ITargetRecordCreationService for Last Minute Risk Assessment records.
/// </summary>
public class LastMinuteRiskAssessmentTargetCreationService : ITargetRecordCreationService
{
    private readonly string _connectionString;
    private readonly IValidationHelper _validationHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly ILogger _logger;
    /// <summary>
    /// Resolved once in the constructor from the module named "Last Minute Risk Assessment".
    /// </summary>
    private readonly int _lastMinuteRiskAssessmentModuleId;
    private readonly IWorkflowHelper _workflowHelper;

    public LastMinuteRiskAssessmentTargetCreationService(
        IConfiguration configuration,
        IValidationHelper validationHelper,
        IDboMappingHelper dboMappingHelper,
        IWorkflowHelper workflowHelper,
        ICheckMappingHelper checkMappingHelper,
        ILogger logger)
    {
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _validationHelper = validationHelper;
        _dboMappingHelper = dboMappingHelper;
        _workflowHelper = workflowHelper;
        _checkMappingHelper = checkMappingHelper;
        // ForContext tags every log event from this service with its type as source context.
        _logger = logger.ForContext<LastMinuteRiskAssessmentTargetCreationService>();

        // Queries the database during construction, once per instance.
        _lastMinuteRiskAssessmentModuleId = new OsmoguardRepo(_connectionString ?? string.Empty)
            .GetAcmModuleIdByModuleName("Last Minute Risk Assessment");
    }

    /// <summary>
    /// Selection rests only on this id equality.
    /// </summary>
    public bool CanHandle(int targetModuleId) => targetModuleId == _lastMinuteRiskAssessmentModuleId;

    /// <summary>
    /// Returns the new id or null; any exception, such as a non-numeric resolved field or a missing
    /// site or category id, is logged and becomes null.
    /// </summary>
    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        try
        {
            // 1. Extract context IDs
            var siteId = resolvedFields.TryGetValue("db:site_id", out var sidStr) ? int.Parse(sidStr) : (int?)null;
            // targetModuleTypeId takes precedence, and db:category_id is read only when it is
            // null: null and "5" give categoryId 5.
            var categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var cidStr) ? int.Parse(cidStr) : (int?)null);

            // 2. Validate context and get codes
            var context = await _validationHelper.GetLastMinuteRiskAssessmentValidationContextAsync(orgId, siteId, categoryId, _connectionString!).ConfigureAwait(false);
            // Validation failures are logged as warnings and stop creation before anything is
            // written.
            if (!context.IsSuccess)
            {
                _logger.Warning("LMRA validation failed: {Message}", context.Message);
                return null;
            }

            // 3. Initialize Workflow State
            var userRoles = new UsersRepo(_connectionString!)
                .GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                .Where(r => r.AcmRoleId.HasValue)
                .Select(r => r.AcmRoleId!.Value)
                .ToList();

            // Only a known category reaches the workflow helper, as a one-item string list under
            // "CategoryTypeId".
            var processParams = new Dictionary<string, List<string>>();
            if (categoryId.HasValue)
            {
                processParams.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
            }

            // The starting state is chosen from org, module, creator and the creator's role ids
            // that have a value; its name and type id go onto the record.
            var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                orgId, context.ModuleId, createdByUserId, userRoles, processParams)
                .ConfigureAwait(false);

            if (!initialState.IsSuccess)
            {
                _logger.Warning("LMRA Failed to initialize workflow state. Error: {Message}", initialState.Message);
                return null;
            }

            // 4. Generate UID
            var shortCodes = new LastMinuteRiskAssessmentShortCodesDto
            {
                OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                SiteShortCode = context.Site?.SiteShortCode,
                LastMinuteRiskAssessmentTypeShortCode = context.Category?.ShortCode
            };
            // Built from organisation, site and type short codes before the transaction opens; any
            // of them is null if the context lacks that entity.
            var uid = await _validationHelper.GenerateLastMinuteRiskAssessmentUidAsync(orgId, shortCodes, _connectionString!).ConfigureAwait(false);

            // 5. Build DBO
            var utcNow = DateTime.UtcNow;
            // siteId and categoryId must be non-null here, or .Value throws and the outer catch
            // returns null; utcNow is shared by the record, the checks row and the action checks.
            var lastMinuteRiskAssessment = new LastMinuteRiskAssessmentDbo
            {
                OrganisationId = orgId,
                SiteId = siteId!.Value,
                CategoryId = categoryId!.Value,
                Uid = uid,
                LastMinuteRiskAssessmentState = initialState.StateName,
                LastMinuteRiskAssessmentStateTypeId = initialState.StateTypeId,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            // 6. Map fields
            _dboMappingHelper.MapResolvedFieldsToDbo(lastMinuteRiskAssessment, resolvedFields);

            // Field mapping has already run and may have replaced properties set above. This
            // lookup may return null, leaving name and photo null in the history and audit entry.
            var auditUser = await new UsersRepo(_connectionString!)
                        .GetUserDetailsAsync(createdByUserId, orgId)
                        .ConfigureAwait(false);

            // The first role id represents the creator in the history, or null when there are
            // none.
            var auditRoleId = userRoles.Count > 0 ? userRoles.First() : (int?)null;

            // Serialized into the checks row wrapped in a one-element list, and attached as is to
            // the audit entry; TransitionedAt takes its own timestamp.
            var auditTransitionHistory = new AuditLogTransitionHistoryDbo
            {
                StateName = initialState.StateName,
                WorkflowStateId = null,
                StateTypeId = initialState.StateTypeId,
                Trigger = "Create",
                UserId = createdByUserId,
                UserName = auditUser?.DisplayName,
                UserAcmRoleId = auditRoleId,
                TransitionedAt = DateTime.UtcNow,
                CreatedByPicture = auditUser?.Photo
            };

            // 7. Prepare transaction
            using var conn = new MySqlConnection(_connectionString!);
            // Record, checks and associations share this connection and transaction; an exception
            // before Commit leaves it uncommitted when the using declarations dispose it.
            await conn.OpenAsync().ConfigureAwait(false);
            using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

            // The repository is bound to the open connection, so each insert takes only the
            // transaction.
            var repo = new LastMinuteRiskAssessmentRepo(conn);
            var newId = await repo.InsertLastMinuteRiskAssessmentAsync(lastMinuteRiskAssessment, transaction).ConfigureAwait(false);

            // A non-positive id triggers an explicit rollback and a null result before checks or
            // associations are touched.
            if (newId <= 0)
            {
                transaction.Rollback();
                _logger.Error("Failed to insert LastMinuteRiskAssessment record.");
                return null;
            }

            // 8. Resolve and Insert Checks
            var ccRepo = new CategoryConfigurationsRepo(_connectionString!);
            // The configuration read is not given the transaction; a null result passes a null
            // Configuration to the check mapper.
            var categoryConfig = await ccRepo.GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId.Value).ConfigureAwait(false);
            var checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);

            // Build initial-action Checks (filtered using CA actionConfiguration)
            JToken? lmraChecksNode = null;
            // Invalid JSON is ignored: Checks keeps the raw string, action and list-page checks
            // stay null, and associations get a null node.
            try { lmraChecksNode = JToken.Parse(checksJson); } catch { /* will store as-is */ }
            string? lmraActionChecksJson = null;
            string? lmraListPageChecksJson = null;
            if (lmraChecksNode != null)
            {
                lmraActionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                    lmraChecksNode, createdByUserId, auditUser?.DisplayName, initialState.StateName, utcNow);
                lmraListPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(lmraChecksNode);
            }

            var checksDbo = new LastMinuteRiskAssessmentChecksDbo
            {
                LastMinuteRiskAssessmentId = newId,
                OrganisationId = orgId,
                Checks = checksJson,
                ActionChecks = lmraActionChecksJson,
                ListPageChecks = lmraListPageChecksJson,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active,
                TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { auditTransitionHistory })
            };
            // The checks row goes in before associations, and both must succeed before Commit is
            // reached.
            await repo.InsertLastMinuteRiskAssessmentChecksAsync(checksDbo, transaction).ConfigureAwait(false);

            // Runs inside the transaction.
            await ModuleAssociationHelper.SyncAssociationsAsync(
                conn,
                transaction,
                orgId,
                _lastMinuteRiskAssessmentModuleId,
                newId,
                categoryId,
                lmraChecksNode,
                createdByUserId).ConfigureAwait(false);

            // Past this point, failures no longer change the return value.
            transaction.Commit();
            _logger.Information("LastMinuteRiskAssessment {Id} created successfully (UID: {Uid})", newId, uid);

            // 9. Audit log (AFTER commit, non-blocking)
            try
            {
                JToken? auditChecksToken = null;
                // A parse failure only leaves Checks null in the audit entry.
                try { auditChecksToken = JToken.Parse(checksJson); }
                catch (Exception parseEx) { _logger.Warning(parseEx, "Failed to parse checksJson for audit log (LMRA {Id}).", newId); }

                var auditLogEntry = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = newId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogLastMinuteRiskAssessmentDbo { Checks = auditChecksToken },
                    CreatedBy = createdByUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditTransitionHistory
                };

                // A failure here is caught below and logged as a warning, and the committed id is
                // still returned.
                await new AuditLogHistoryRepo(_connectionString ?? string.Empty)
                    .InsertAuditLogRecordAsync(auditLogEntry)
                    .ConfigureAwait(false);

                _logger.Information("Audit log inserted for LMRA {Id}", newId);
            }
            catch (Exception auditEx)
            {
                _logger.Warning(auditEx, "Audit log insertion failed for LMRA {Id} (non-blocking)", newId);
            }

            // Reached only after commit, whatever the audit step's outcome.
            return newId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating LastMinuteRiskAssessment record");
            return null;
        }
    }
}

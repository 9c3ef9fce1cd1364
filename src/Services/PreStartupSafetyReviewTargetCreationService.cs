/*
 * Creates one Pre Startup Safety Review record and its checks row for an organisation when a
 * trigger targets the module whose id the constructor looks up by name. CreateRecordAsync takes
 * the site and category from the resolved fields, validates them, asks the workflow helper for the
 * creator's initial state, and builds the UID from the organisation's short codes. The review row,
 * its checks row and the module associations are written in one MySQL transaction on a single
 * connection. The audit entry is written only after Commit, and its failure is logged without
 * changing the result. A failed validation, workflow start or insert, or any exception, yields
 * null.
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

public class PreStartupSafetyReviewTargetCreationService : ITargetRecordCreationService
{
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly IValidationHelper _validationHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    /// <summary>
    /// Resolved once at construction; CanHandle compares against it and the association sync
    /// receives it as the module id.
    /// </summary>
    private readonly int _pssrModuleId;

    public PreStartupSafetyReviewTargetCreationService(
        ILogger logger,
        IConfiguration configuration,
        IWorkflowHelper workflowHelper,
        IValidationHelper validationHelper,
        ICheckMappingHelper checkMappingHelper,
        IDboMappingHelper dboMappingHelper)
    {
        _logger = logger;
        // A missing DBConnection entry becomes an empty string, which every repository and helper
        // below then receives.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _workflowHelper = workflowHelper;
        _validationHelper = validationHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;

        // Construction itself queries the database, and CanHandle is true only for the id this
        // name lookup returns.
        var taltetorRepo = new TaltetorRepo(_connectionString);
        _pssrModuleId = taltetorRepo.GetAcmModuleIdByModuleName("Pre Startup Safety Review");
    }

    public bool CanHandle(int targetModuleId)
        => targetModuleId == _pssrModuleId;

    /// <summary>
    /// Returns the new review id, or null when any step fails.
    /// </summary>
    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        _logger.Information("Starting PSSR record creation for OrgId={OrgId}", orgId);

        try
        {
            // int.Parse throws on a non-numeric value, which lands in the outer catch and returns
            // null; an absent key leaves the site null.
            int? siteId = resolvedFields.TryGetValue("db:site_id", out var sidStr) ? int.Parse(sidStr) : null;
            // targetModuleTypeId wins over the field: with 7 and db:category_id "5" the category
            // is 7, with null it is 5, with neither it stays null.
            int? categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var catIdStr) ? int.Parse(catIdStr) : (int?)null);

            var context = await _validationHelper
                .GetPreStartupSafetyReviewValidationContextAsync(orgId, siteId, categoryId, _connectionString)
                .ConfigureAwait(false);

            if (!context.IsSuccess)
            {
                _logger.Error("PSSR validation failed: {Message}", context.Message);
                return null;
            }

            var usersRepo = new UsersRepo(_connectionString);
            // Only roles carrying an ACM role id are kept, so a user with none passes an empty
            // list on.
            var userRoles = usersRepo.GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                .Where(r => r.AcmRoleId.HasValue).Select(r => r.AcmRoleId!.Value).ToList();

            // The category is the only field given for choosing the initial state, e.g. category 7
            // becomes {"CategoryTypeId": ["7"]}; without a category the dictionary is empty.
            var workflowFields = new Dictionary<string, List<string>>();
            if (categoryId.HasValue)
                workflowFields["CategoryTypeId"] = new List<string> { categoryId.Value.ToString() };

            var initialState = await _workflowHelper
                .InitializeWorkflowStateAsync(orgId, context.ModuleId, createdByUserId, userRoles, workflowFields)
                .ConfigureAwait(false);

            if (!initialState.IsSuccess)
            {
                _logger.Error("PSSR workflow state initialization failed: {Message}", initialState.Message);
                return null;
            }

            var pssrRepo = new PreStartupSafetyReviewRepo(new MySqlConnection(_connectionString));
            // With no resolved site, short codes are read for site 0, and that same 0 is stored as
            // the record's SiteId.
            var pssrShortCodes = pssrRepo.GetPreStartupSafetyReviewShortCodesByOrgId(orgId, siteId ?? 0);

            var pssrUid = await _validationHelper
                .GeneratePreStartupSafetyReviewUidAsync(orgId, pssrShortCodes, _connectionString)
                .ConfigureAwait(false);

            // One timestamp is shared by the record, the checks row, the action checks and the
            // transition history, so they agree.
            var utcNow = DateTime.UtcNow;
            var pssr = new PreStartupSafetyReviewDbo
            {
                OrganisationId = orgId,
                SiteId = siteId ?? 0,
                CategoryId = categoryId!.Value,
                Uid = pssrUid,
                PssrState = initialState.StateName,
                PssrStateTypeId = initialState.StateTypeId,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            // Runs after the defaults above, so any property the mapper sets from resolvedFields
            // replaces the value assigned here.
            _dboMappingHelper.MapResolvedFieldsToDbo(pssr, resolvedFields);

            var auditUser = await usersRepo.GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
            // The first kept role stands for the creator: roles [3, 8] give 3, no roles give null.
            var currentUserAcmRoleId = userRoles.Count > 0 ? (int?)userRoles.First() : null;
            // Built before the transaction but used only by the audit entry after Commit;
            // WorkflowStateId stays null for this first "Create" state.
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

            // The record, checks and associations share this connection and transaction, so a
            // throw before Commit leaves none of them committed and the outer catch returns null.
            using var conn = new MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

            var pssrRepoTx = new PreStartupSafetyReviewRepo(conn);
            int pssrId = await pssrRepoTx.InsertPreStartupSafetyReviewAsync(pssr, transaction).ConfigureAwait(false);

            // A non-positive id counts as a failed insert and is rolled back before anything else
            // is written.
            if (pssrId <= 0)
            {
                transaction.Rollback();
                _logger.Error("Failed to insert PSSR record.");
                return null;
            }

            // Read through its own connection rather than the open transaction; when the lookup
            // returns nothing, the checks helper receives a null configuration.
            var categoryConfigRepo = new CategoryConfigurationsRepo(_connectionString);
            var categoryConfig = await categoryConfigRepo
                .GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId!.Value)
                .ConfigureAwait(false);

            string checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);
            JToken? parsedChecksJson = null;
            // Unparseable checks JSON is tolerated: the raw string is still stored, both derived
            // columns stay null, and the association sync gets a null token.
            try { parsedChecksJson = JToken.Parse(checksJson); } catch { /* non-fatal */ }

            string? actionChecksJson = null;
            string? listPageChecksJson = null;
            if (parsedChecksJson != null)
            {
                // Both derived views come from the same parsed token; the action checks also
                // record the creator, display name, initial state and shared timestamp.
                actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                    parsedChecksJson,
                    createdByUserId,
                    auditUser?.DisplayName,
                    initialState.StateName,
                    utcNow);
                listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(parsedChecksJson);
            }

            var pssrChecksDbo = new PreStartupSafetyReviewChecksDbo
            {
                PssrId = pssrId,
                OrganisationId = orgId,
                Checks = checksJson,
                ActionChecks = actionChecksJson,
                ListPageChecks = listPageChecksJson,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            await pssrRepoTx.InsertPreStartupSafetyReviewChecksAsync(pssrChecksDbo, transaction).ConfigureAwait(false);

            // Runs inside the same transaction, keyed by the module id found at construction and
            // the new record id.
            await ModuleAssociationHelper.SyncAssociationsAsync(
                    conn, transaction,
                    orgId, _pssrModuleId, pssrId, categoryId, parsedChecksJson, createdByUserId, false)
                .ConfigureAwait(false);

            // From here the record exists even if the audit step below fails.
            transaction.Commit();

            _logger.Information("PSSR {PssrId} created successfully (UID: {Uid})", pssrId, pssrUid);

            // Any audit failure is only logged as a warning, and the committed id is still
            // returned.
            try
            {
                // Parsed again here so a failure is logged with the record id; the audit entry
                // then carries null Checks.
                JToken? parsedChecks = null;
                try { parsedChecks = JToken.Parse(checksJson); } catch (Exception parseEx)
                {
                    _logger.Warning(parseEx, "Failed to parse checksJson for audit log (PSSR {PssrId}).", pssrId);
                }

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = pssrId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogPreStartupSafetyReviewDbo { Checks = parsedChecks },
                    CreatedBy = createdByUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                // Built from the connection string rather than conn, so this insert is not part of
                // the committed transaction.
                var auditLogRepo = new AuditLogHistoryRepo(_connectionString);
                await auditLogRepo.InsertAuditLogRecordAsync(auditLog).ConfigureAwait(false);
            }
            catch (Exception auditEx)
            {
                _logger.Warning(auditEx, "Audit log insertion failed for PSSR {PssrId} (non-blocking)", pssrId);
            }

            return pssrId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating PSSR record");
            return null;
        }
    }
}

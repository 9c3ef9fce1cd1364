/*
 * Creates a LotoDevices record from field values that TRE has already resolved, and is picked
 * through CanHandle as one ITargetRecordCreationService implementation. CreateRecordAsync first
 * checks organisation, site and category with the validation helper and gets the starting workflow
 * state from the workflow helper. It then builds a UID from organisation, site and category short
 * codes. The record, its checks row and its diagram associations are written in one MySQL
 * transaction. The audit log entry is written after commit, and its failure only logs a warning;
 * all other failures are logged and returned as null rather than thrown.
 */
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// The module id is fixed at construction, so each CanHandle call is only an integer comparison
    /// and never touches the database.
    /// </summary>
    public class LotoDevicesTargetCreationService : ITargetRecordCreationService
    {
        private readonly ILogger _logger;
        private readonly string _connectionString;
        private readonly IWorkflowHelper _workflowHelper;
        private readonly IValidationHelper _validationHelper;
        private readonly ICheckMappingHelper _checkMappingHelper;
        private readonly IDboMappingHelper _dboMappingHelper;
        /// <summary>
        /// Used by CanHandle and by the association sync; the validation, workflow, config and
        /// audit steps use context.ModuleId instead.
        /// </summary>
        private readonly int _lotoDevicesModuleId;

        public LotoDevicesTargetCreationService(
            ILogger logger,
            IConfiguration configuration,
            IWorkflowHelper workflowHelper,
            IValidationHelper validationHelper,
            ICheckMappingHelper checkMappingHelper,
            IDboMappingHelper dboMappingHelper)
        {
            _logger = logger;
            // A missing "DBConnection" entry becomes an empty string, so the failure surfaces on
            // the first database call rather than here.
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
            _workflowHelper = workflowHelper;
            _validationHelper = validationHelper;
            _checkMappingHelper = checkMappingHelper;
            _dboMappingHelper = dboMappingHelper;
            var osmoguardRepo = new OsmoguardRepo(_connectionString);
            // A synchronous database lookup made during construction, so building this service
            // needs the database to be reachable.
            _lotoDevicesModuleId = osmoguardRepo.GetAcmModuleIdByModuleName("LotoDevices");
        }

        /// <summary>
        /// The targetModuleId the caller routes on must equal the id looked up for "LotoDevices" in
        /// the constructor.
        /// </summary>
        public bool CanHandle(int targetModuleId) => targetModuleId == _lotoDevicesModuleId;

        /// <summary>
        /// Creates a LotoDevices record using resolved field mappings provided by TRE.
        /// </summary>
        public async Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields)
        {
            _logger.Information("Starting LotoDevices record creation for OrgId={OrgId}", orgId);

            try
            {
                // "db:site_id" = "12" gives 12, and a missing key gives null. A non-numeric value
                // makes int.Parse throw, and the outer catch turns that into a null result.
                int? siteId = resolvedFields.TryGetValue("db:site_id", out var sid) ? int.Parse(sid) : (int?)null;
                // An explicit targetModuleTypeId wins over the mapped field: 5 together with
                // "db:category_id" = "7" gives 5. Only when it is null is the field parsed, and
                // null is left when the field is absent too.
                int? categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var cidStr) ? int.Parse(cidStr) : (int?)null);

                // ------------------------------------------------------------
                // 1. Validate organisation / site / category
                // ------------------------------------------------------------
                // Uses the already-resolved site_id / category_id from fieldMappings
                var context = await _validationHelper.GetLotoDevicesValidationContextAsync(orgId, siteId, categoryId, _connectionString).ConfigureAwait(false);
                // When validation rejects the input, nothing has been written yet, so returning
                // null here leaves no partial data.
                if (!context.IsSuccess)
                {
                    _logger.Error("LotoDevices validation failed: {Message}", context.Message);
                    return null;
                }

                var userRepo = new UsersRepo(_connectionString);
                // Role rows without an AcmRoleId are dropped, so the list holds only real role ids
                // and may be empty.
                var userRoles = userRepo.GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                                        .Where(r => r.AcmRoleId.HasValue)
                                        .Select(r => r.AcmRoleId.Value)
                                        .ToList();

                var fromMetaData = new Dictionary<string, List<string>>();

                // ------------------------------------------------------------
                // 2. Initialize workflow state via WorkflowHelper
                // ------------------------------------------------------------
                if (categoryId.HasValue)
                {
                    // The category is passed as metadata so the workflow helper can choose a start
                    // state per category. With no category the dictionary stays empty.
                    fromMetaData.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
                }

                var initialState = await _workflowHelper
                    .InitializeWorkflowStateAsync(
                        orgId,
                        context.ModuleId,
                        createdByUserId,
                        userRoles,
                        fromMetaData)
                    .ConfigureAwait(false);

                // A failed state lookup stops creation before any short code, UID or database
                // write happens.
                if (!initialState.IsSuccess)
                {
                    _logger.Error("LotoDevices workflow state initialization failed: {Message}", initialState.Message);
                    return null;
                }

                // ------------------------------------------------------------
                // 3. Build dependent shortcodes and UID
                // ------------------------------------------------------------
                var lotoDevicesRepo = new LotoDevicesRepo(new MySqlConnection(_connectionString));

                // If no category was supplied and validation still passed, categoryId.Value throws
                // here, and the outer catch returns null.
                var lotoDevicesCategoryShortCode = await lotoDevicesRepo
                    .GetLotoDevicesCategoryShortCodeByIdAsync(orgId, categoryId.Value, context.ModuleId)
                    .ConfigureAwait(false);

                // A missing organisation or site in the context gives a null short code here
                // instead of throwing.
                var lotoDevicesShortCodesDto = new LotoDevicesShortCodesDto
                {
                    OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                    SiteShortCode = context.Site?.SiteShortCode,
                    LotoDevicesTypeShortCode = lotoDevicesCategoryShortCode
                };

                var lotoDevicesUid = await _validationHelper
                    .GenerateLotoDevicesUidAsync(orgId, lotoDevicesShortCodesDto, _connectionString)
                    .ConfigureAwait(false);

                // ------------------------------------------------------------
                // 4. Build LotoDevicesDbo record
                // ------------------------------------------------------------
                var utcNow = DateTime.UtcNow;

                // A null site is stored as 0. The state name and type come from the workflow start
                // state so the record begins in that state.
                var lotoDevices = new LotoDevicesDbo
                {
                    OrganisationId = orgId,
                    SiteId = siteId ?? 0,
                    CategoryId = categoryId.Value,
                    Uid = lotoDevicesUid,
                    LotoDevicesState = initialState.StateName,
                    LotoDevicesStateTypeId = initialState.StateTypeId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.ACTIVE
                };

                // Runs after the fixed properties are set, so any property the helper writes
                // overrides the value assigned above.
                _dboMappingHelper.MapResolvedFieldsToDbo(lotoDevices, resolvedFields);

                // ------------------------------------------------------------
                // 5. Prepare audit log transition history
                // ------------------------------------------------------------
                var auditUser = await userRepo.GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
                // The first role in list order is recorded as the acting role, and the role is
                // null when the user has none.
                int? acmRoleId = userRoles.Count > 0 ? userRoles.First() : null;

                // This one entry is reused twice: serialized into the checks row and attached to
                // the audit record. That keeps both copies of the creation transition identical.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialState.StateName,
                    WorkflowStateId = null,
                    StateTypeId = initialState.StateTypeId,
                    Trigger = "Create",
                    UserId = createdByUserId,
                    UserName = auditUser?.DisplayName,
                    UserAcmRoleId = acmRoleId,
                    TransitionedAt = utcNow,
                    CreatedByPicture = auditUser?.Photo
                };

                // ------------------------------------------------------------
                // 6. Persist LotoDevices + LotoDevicesChecks in a transaction
                // ------------------------------------------------------------
                using (var conn = new MySqlConnection(_connectionString))
                {
                    // A connection separate from the one given to the repo above, so that all
                    // transactional writes share conn.
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                    {
                        var lotoDevicesRepoLocal = new LotoDevicesRepo(conn);

                        var lotoDevicesId = await lotoDevicesRepoLocal
                            .InsertLotoDevicesAsync(lotoDevices, transaction)
                            .ConfigureAwait(false);

                        // An id of zero or less counts as a failed insert. Rolling back and
                        // returning inside the using blocks also disposes the transaction and
                        // connection.
                        if (lotoDevicesId <= 0)
                        {
                            transaction.Rollback();
                            _logger.Error("Failed to insert LotoDevices record.");
                            return null;
                        }

                        // Fetch the category configuration used to resolve the checks
                        var configurationRepo = new CategoryConfigurationsRepo(_connectionString);
                        // This repo is built from the connection string, not from conn, and is not
                        // given the transaction, so the read happens outside it.
                        var config = await configurationRepo
                            .GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId.Value)
                            .ConfigureAwait(false);

                        // Combines the category configuration, which may be null, with the
                        // resolved fields to give the stored checks JSON.
                        var checksJson = _checkMappingHelper.ResolveTargetChecksJson(config?.Configuration, resolvedFields);

                        JToken? checksToken = null;
                        // Unparseable checks are kept as raw text in Checks. The derived action
                        // and list-page JSON stay null, and the association sync receives a null
                        // token.
                        try { checksToken = JToken.Parse(checksJson); } catch { }

                        string? actionChecksJson = null;
                        string? listPageChecksJson = null;

                        if (checksToken != null)
                        {
                            actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(checksToken, createdByUserId, auditUser?.DisplayName, initialState.StateName, utcNow);
                            listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(checksToken);
                        }

                        // The raw, action and list-page forms of the checks are stored side by
                        // side. TransitionHistory starts as a one-element JSON array holding the
                        // creation entry.
                        var lotoDevicesChecks = new LotoDevicesChecksDbo
                        {
                            LotoDevicesId = lotoDevicesId,
                            OrganisationId = orgId,
                            Checks = checksJson,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = createdByUserId,
                            ModifiedBy = createdByUserId,
                            Status = RecordStatus.ACTIVE,
                            TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistory })
                        };

                        // Same connection and transaction as the main insert, so the checks row
                        // commits or rolls back together with the record.
                        await lotoDevicesRepoLocal
                            .InsertLotoDevicesChecksAsync(lotoDevicesChecks, transaction)
                            .ConfigureAwait(false);

                        // ── Diagram Associations (LOTO Devices Diagram) ──
                        await ModuleAssociationHelper.SyncAssociationsAsync(
                            conn, transaction, orgId, _lotoDevicesModuleId, lotoDevicesId, categoryId, 
                            checksToken, createdByUserId,
                            isUpdate: false
                        ).ConfigureAwait(false);

                        // Commit happens only after the record, checks and associations are all
                        // written. An exception before this point leaves the transaction
                        // uncommitted when it is disposed, and the outer catch returns null.
                        transaction.Commit();

                        _logger.Information("LotoDevices {LotoDevicesId} created successfully (UID: {Uid})", lotoDevicesId, lotoDevicesUid);

                        // ------------------------------------------------------------
                        // 7. Insert Audit Log Record (Outside transaction for safety)
                        // ------------------------------------------------------------
                        try 
                        {
                            JToken? checksJToken = null;
                            try 
                            { 
                                // Parsed again on its own so that a parse failure here can be
                                // logged with the new record's id. The audit entry is then written
                                // with null Checks.
                                checksJToken = JToken.Parse(checksJson); 
                            } 
                            catch (Exception ex) 
                            { 
                                _logger.Warning(ex, "Failed to parse checksJson for audit log (LotoDevices {LotoDevicesId}).", lotoDevicesId);
                            }

                            // CreatedOn takes a fresh time rather than utcNow, so it can be
                            // slightly later than the record's own timestamps.
                            var auditLogRecord = new AuditLogRecordsDbo
                            {
                                ModuleId = context.ModuleId,
                                EntityId = lotoDevicesId,
                                OrganisationId = orgId,
                                OldValue = null,
                                NewValue = new AuditLogLotoDevicesDbo
                                {
                                    Checks = checksJToken
                                },
                                CreatedBy = createdByUserId,
                                CreatedByName = auditUser?.DisplayName,
                                CreatedOn = DateTime.UtcNow,
                                TransitionHistoryData = transitionHistory
                            };

                            var auditLogHistoryRepo = new AuditLogHistoryRepo(_connectionString);
                            // Uses its own connection from the connection string, so this write is
                            // not part of the committed transaction.
                            await auditLogHistoryRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);
                        }
                        catch (Exception auditEx)
                        {
                            // The record is already committed, so an audit failure only logs a
                            // warning and the new id is still returned.
                            _logger.Warning(auditEx, "Audit log insertion failed for LotoDevices {LotoDevicesId} (non-blocking)", lotoDevicesId);
                        }

                        // Returning inside the using blocks disposes the committed transaction and
                        // closes the connection.
                        return lotoDevicesId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches parse, validation, database and null-value exceptions from every step
                // before the audit block. The caller sees null whatever went wrong.
                _logger.Error(ex, "Error creating LotoDevices record");
                return null;
            }
        }
    }
}

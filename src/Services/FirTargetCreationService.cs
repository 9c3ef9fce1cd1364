/*
 * Creates an FIR record when a trigger targets the FIR module. It first checks the trigger
 * execution log: if this source record already produced a successful FIR, it returns that id
 * instead of creating another. Otherwise it validates site and category, initializes the workflow
 * state, generates a UID, and writes the record, checks and module associations in one MySQL
 * transaction. After the commit it writes an audit entry and publishes any notifications carried
 * by the initial workflow state. Failures before the commit are logged and returned as null; audit
 * and notification failures are logged, and the new id is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Fir;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// Handles automatic creation of FIR records from trigger rule evaluation
    /// </summary>
    public class FirTargetCreationService : ITargetRecordCreationService
    {
        private readonly ILogger _logger;
        private readonly string _connectionString;
        private readonly IWorkflowHelper _workflowHelper;
        private readonly IValidationHelper _validationHelper;
        private readonly ICheckMappingHelper _checkMappingHelper;
        private readonly IDboMappingHelper _dboMappingHelper;
        /// <summary>
        /// Id of the module named "FIR", read once at construction. It is used by CanHandle, the
        /// dedupe query and the association sync.
        /// </summary>
        private readonly int _firModuleId;
        /// <summary>
        /// Publishes the initial notification batch after the record is committed.
        /// </summary>
        private readonly IInitialNotificationPublisher _notificationPublisher;
        /// <summary>
        /// Loads the organisation-level values, the portal URL and email footer, that fill the
        /// notification parameters.
        /// </summary>
        private readonly IInitialNotificationContextHelper _notificationContextHelper;

        public FirTargetCreationService(
            ILogger logger,
            IConfiguration configuration,
            IWorkflowHelper workflowHelper,
            IValidationHelper validationHelper,
            ICheckMappingHelper checkMappingHelper,
            IDboMappingHelper dboMappingHelper,
            IInitialNotificationPublisher notificationPublisher,
            IInitialNotificationContextHelper notificationContextHelper)
        {
            _logger = logger;
            // A missing "DBConnection" entry becomes an empty string rather than null; all
            // repositories and connections here use this value.
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
            _workflowHelper = workflowHelper;
            _validationHelper = validationHelper;
            _checkMappingHelper = checkMappingHelper;
            _dboMappingHelper = dboMappingHelper;
            _notificationPublisher = notificationPublisher;
            _notificationContextHelper = notificationContextHelper;
            _firModuleId = new OsmoguardRepo(_connectionString).GetAcmModuleIdByModuleName("FIR");
        }

        /// <inheritdoc />
        public bool CanHandle(int targetModuleId)
        {
            // Exact integer match; CreateRecordAsync never reads its targetModuleId argument.
            return targetModuleId == _firModuleId;
        }

        /// <inheritdoc />
        public async Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields)
        {
            _logger.Information("Starting FIR record creation for OrgId={OrgId}", orgId);

            // Every exception below, including int.Parse on a non-numeric site or category string,
            // ends in the outer catch and yields null.
            try
            {
                // 0) Dedupe guard - check if FIR already exists for this source record
                if (resolvedFields.TryGetValue("source_record_id", out var srcRecordStr) &&
                    resolvedFields.TryGetValue("source_module_id", out var srcModuleStr) &&
                    int.TryParse(srcRecordStr, out var srcRecordId) &&
                    int.TryParse(srcModuleStr, out var srcModuleId))
                {
                    // Reached only when both source keys are present and parse as integers;
                    // otherwise the guard is skipped and creation always proceeds.
                    using var dedupeConn = new MySqlConnection(_connectionString);
                    await dedupeConn.OpenAsync().ConfigureAwait(false);

                    // Only a success row for this source module, source record and the FIR module
                    // counts, so failed executions do not block a retry. With source_module_id "7"
                    // and source_record_id "42", an earlier success row for 7 and 42 makes the
                    // method return that row's target_record_id.
                    using var dedupeCmd = new MySqlCommand(@"
                    SELECT target_record_id
                    FROM module_trigger_execution_logs
                    WHERE source_module_id = @SrcModuleId
                      AND source_record_id = @SrcRecordId
                      AND target_module_id = @FirModuleId
                      AND execution_status = 'success'
                    LIMIT 1", dedupeConn);

                    dedupeCmd.Parameters.AddWithValue("@SrcModuleId", srcModuleId);
                    dedupeCmd.Parameters.AddWithValue("@SrcRecordId", srcRecordId);
                    dedupeCmd.Parameters.AddWithValue("@FirModuleId", _firModuleId);

                    var dedupeExisting = await dedupeCmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // ExecuteScalarAsync gives null when no row matches and DBNull when the column
                    // is null; both fall through to normal creation.
                    if (dedupeExisting != null && dedupeExisting != DBNull.Value)
                    {
                        var existingFirId = Convert.ToInt32(dedupeExisting);
                        _logger.Information(
                            "FIR already exists (id={FirId}) for SourceModuleId={SrcModuleId}, SourceRecordId={SrcRecordId}. Skipping creation.",
                            existingFirId, srcModuleId, srcRecordId);
                        // The existing id is returned just like a new one, so the result alone
                        // does not show whether a record was reused or created.
                        return existingFirId;
                    }
                }

                // 1) Validate org, site, category, and get module ID
                var siteId = resolvedFields.TryGetValue("db:site_id", out var siteStr)
                    ? int.Parse(siteStr)
                    : (int?)null;

                // targetModuleTypeId wins, and "db:category_id" is read only when it is null; 5
                // and "9" give category 5.
                var categoryId = targetModuleTypeId
                    ?? (resolvedFields.TryGetValue("db:category_id", out var catStr)
                        ? int.Parse(catStr)
                        : (int?)null);

                // A failed validation returns null. context.ModuleId from a successful result is
                // used for workflow, configuration, audit and notifications.
                var context = await _validationHelper.GetFirValidationContextAsync(orgId, siteId, categoryId, _connectionString);
                if (!context.IsSuccess)
                {
                    _logger.Error("Validation failed: {Message}", context.Message);
                    return null;
                }

                // 2) Initialize workflow state for FIR module
                var userRoles = new UsersRepo(_connectionString)
                    .GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                    .Where(r => r.AcmRoleId.HasValue)
                    .Select(r => r.AcmRoleId!.Value)
                    .ToList();

                // The category is passed to the workflow helper as a one-element list under
                // "CategoryTypeId"; with no category the dictionary is empty.
                var fireAdditionalData = new Dictionary<string, List<string>>();
                if (categoryId.HasValue)
                {
                    fireAdditionalData.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
                }

                var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                    orgId,
                    context.ModuleId,
                    createdByUserId,
                    userRoles,
                    fireAdditionalData
                ).ConfigureAwait(false);

                // The initial state also carries the notifications published at the end, so its
                // failure stops creation before anything is written.
                if (!initialState.IsSuccess)
                {
                    _logger.Error("Workflow state initialization failed: {Message}", initialState.Message);
                    return null;
                }

                // 3) Generate UID using the correct ShortCode and pattern
                var uidShortCodes = new FirShortCodesDto
                {
                    OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                    SiteShortCode = context.Site?.SiteShortCode,
                    CategoryShortCode = context.Category?.ShortCode
                };

                // Short codes are null wherever the context lacks the organisation, site or
                // category object.
                var firUid = await _validationHelper.GenerateFirUidAsync(
                    orgId, uidShortCodes, _connectionString);

                // 4) Build FIR DBO with workflow state
                var utcNow = DateTime.UtcNow;
                // The null-forgiving operators do not guard: a null site or category throws here
                // and the outer catch returns null. FirTimestamp gets the same creation time as
                // CreatedOn.
                var fir = new FirDbo
                {
                    OrganisationId = orgId,
                    SiteId = siteId!.Value,
                    CategoryId = categoryId!.Value,
                    Uid = firUid,
                    FirState = initialState.StateName,
                    FirStateTypeId = initialState.StateTypeId,
                    FirTimestamp = utcNow,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Activated
                };

                // Apply any additional db:* mappings from targetFieldMappings
                _dboMappingHelper.MapResolvedFieldsToDbo(fir, resolvedFields);

                // 5) Fetch user details for audit log
                var auditUserDetails = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);

                // Build initial transition history
                int? acmRoleId = userRoles.Count > 0 ? userRoles.First() : null;
                // UserAcmRoleId is the first role in repository order, or null for a user with no
                // roles. The trigger is "Create", and the same object is stored with the checks
                // and reused as the audit transition data.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialState.StateName,
                    WorkflowStateId = null,
                    StateTypeId = initialState.StateTypeId,
                    Trigger = "Create",
                    UserId = createdByUserId,
                    UserName = auditUserDetails?.DisplayName,
                    UserAcmRoleId = acmRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = auditUserDetails?.Photo
                };

                // 6) Insert record + checks in a transaction
                using var conn = new MySqlConnection(_connectionString);
                // The connection and transaction are disposed by their using declarations when the
                // method exits, including when an exception skips Commit.
                await conn.OpenAsync();
                using var transaction = await conn.BeginTransactionAsync();
                // The repository is built from the connection string, but both inserts are handed
                // the open connection and transaction explicitly.
                var firRepo = new FirRepo(_connectionString);
                var firId = await firRepo.InsertFirAsync(fir, conn, transaction);

                // A non-positive id counts as a failed insert; rolling back leaves nothing
                // written.
                if (firId <= 0)
                {
                    transaction.Rollback();
                    _logger.Error("Failed to insert FIR record.");
                    return null;
                }

                // Build checks JSON from category configuration and resolved fields
                var categoryConfig = await new CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId.Value);
                // When no configuration row is found, null is passed as the configuration together
                // with the resolved fields.
                var checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);

                // Build initialActionChecks: parse source checksJson, embed transition history per check
                JToken? sourceTokenForActionChecks = null;
                // An unparseable checksJson leaves action and list-page checks null.
                try { sourceTokenForActionChecks = JToken.Parse(checksJson); } catch { }
                string? initialActionChecksJson = null;
                string? listPageChecksJson = null;

                if (sourceTokenForActionChecks != null)
                {
                    // Both derived forms come from the same token. The action-check form embeds
                    // the creator's id and display name, the initial state name and the shared
                    // timestamp.
                    initialActionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                        sourceTokenForActionChecks, createdByUserId, auditUserDetails?.DisplayName, initialState.StateName, utcNow);
                    listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(sourceTokenForActionChecks);
                }

                // TransitionHistory here is the single creation entry serialized as one JSON
                // object.
                var firChecksDbo = new FirChecksDbo
                {
                    FirId = firId,
                    OrganisationId = orgId,
                    Checks = checksJson,
                    ActionChecks = initialActionChecksJson,
                    ListPageChecks = listPageChecksJson,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Activated,
                    TransitionHistory = JsonConvert.SerializeObject(transitionHistory)
                };

                // Written in the same transaction as the FIR row, so an exception here skips
                // Commit.
                await firRepo.InsertFirChecksAsync(firChecksDbo, conn, transaction);

                // Sync module associations
                await ModuleAssociationHelper.SyncAssociationsAsync(
                    conn, transaction, orgId, _firModuleId, firId, categoryId,
                    sourceTokenForActionChecks, createdByUserId).ConfigureAwait(false);

                // Commit follows the record, checks and associations. Everything after it runs
                // outside the transaction and cannot roll the FIR back.
                transaction.Commit();

                _logger.Information<int, string>("FIR {FirId} created successfully (UID: {Uid})", firId, firUid);

                // Insert audit log (non-blocking - record already committed)
                try
                {
                    // The checks are reparsed for the audit entry. A parse failure here is logged
                    // as a warning, and the entry is still written with null Checks.
                    JToken? auditCheckToken = null;
                    try { auditCheckToken = JToken.Parse(checksJson); }
                    catch (Exception parseEx) { _logger.Warning(parseEx, "Failed to parse checksJson for audit log (FIR {FirId}).", firId); }

                    // OldValue is null for a creation, and NewValue carries only the checks.
                    var auditLogDbo = new AuditLogRecordsDbo
                    {
                        ModuleId = context.ModuleId,
                        EntityId = firId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogFirRequestDto
                        {
                            Checks = auditCheckToken
                        },
                        CreatedBy = createdByUserId,
                        CreatedByName = auditUserDetails?.DisplayName,
                        CreatedOn = DateTime.UtcNow,
                        TransitionHistoryData = transitionHistory
                    };

                    // Uses its own connection after the commit, so a failure only produces the
                    // warning below.
                    await new AuditLogHistoryRepo(_connectionString)
                        .InsertAuditLogRecordAsync(auditLogDbo).ConfigureAwait(false);

                    _logger.Information<int>("Audit log inserted for FIR {FirId}", firId);
                }
                catch (Exception logEx)
                {
                    // The method still returns the new id after this warning.
                    _logger.Warning(logEx, "Audit log insertion failed for FIR {FirId} (non-blocking)", firId);
                }

                try
                {
                    // A null Notifications list makes the comparison false, so null and empty
                    // lists both skip publishing without an exception.
                    if (initialState.Notifications?.Count > 0)
                    {
                        var common = await _notificationContextHelper.LoadAsync(orgId).ConfigureAwait(false);
                        // For orgId 3 and firId 15, viewLink is the configured portal base URL
                        // followed by /#/fir-v2/view/3/15. The description is read from the checks
                        // JSON by ReadCheck, given several alternative labels.
                        var notificationParameters = new Dictionary<string, string>
                        {
                            ["firId"] = firId.ToString(),
                            ["orgId"] = orgId.ToString(),
                            ["viewLink"] = $"{common.PortalUrl("Portal:BaseUrl")}/#/fir-v2/view/{orgId}/{firId}",
                            ["emailFooter"] = common.EmailFooter,
                            ["description"] = InitialNotificationCommonContext.ReadCheck(
                                checksJson,
                                "Description",
                                "Fir Description",
                                "Incident description",
                                "Short Description of Incident",
                                "Description of incident")
                        };

                        // ActorContext is derived from the checks JSON, and the workflow's
                        // notification list is passed in the batch as returned by the workflow
                        // helper.
                        await _notificationPublisher.PublishAsync(new InitialNotificationBatch
                        {
                            EntityType = "fir",
                            OrgId = orgId,
                            ModuleId = context.ModuleId,
                            RecordId = firId,
                            CreatedByUserId = createdByUserId,
                            Parameters = notificationParameters,
                            ActorContext = TargetActorContextHelper.FromChecks(checksJson),
                            Notifications = initialState.Notifications
                        }).ConfigureAwait(false);
                    }
                }
                catch (Exception notifEx)
                {
                    // Logged as an error, but the FIR stays committed and its id is still
                    // returned.
                    _logger.Error(notifEx, "Initial notifications failed for committed FIR {FirId}", firId);
                }

                return firId;
            }
            catch (Exception ex)
            {
                // Reached for any exception raised before the commit, as well as for the
                // validation and dedupe steps.
                _logger.Error(ex, "Error creating FIR record");
                return null;
            }
        }
    }
}

/*
 * Creates a Breakdown Maintenance record when a trigger targets that module. The constructor looks
 * up the module's id by name once, and CanHandle compares incoming target ids against it.
 * CreateRecordAsync reads site, category and due date from the resolved fields, validates them,
 * sets up the initial workflow state and generates a UID. It then writes the record, its checks
 * and its module associations inside one MySQL transaction, and adds an audit log entry after the
 * commit. Failures before the commit are logged and returned as null; an audit failure is only
 * logged and the new id is still returned.
 */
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
    /// Handles automatic creation of Breakdown Maintenance records
    /// from external sources via module trigger matching.
    /// </summary>
    public class BreakdownMaintenanceTargetCreationService : ITargetRecordCreationService
    {
        private readonly ILogger _logger;
        private readonly string _connectionString;
        private readonly IWorkflowHelper _workflowHelper;
        private readonly IValidationHelper _validationHelper;
        private readonly ICheckMappingHelper _checkMappingHelper;
        private readonly IDboMappingHelper _dboMappingHelper;
        /// <summary>
        /// Id of the module named "Breakdown Maintenance", read once at construction; CanHandle
        /// matches against it and the association sync stores it as the owning module.
        /// </summary>
        private readonly int _breakdownMaintenanceModuleId;

        public BreakdownMaintenanceTargetCreationService(
            ILogger logger,
            IConfiguration configuration,
            IWorkflowHelper workflowHelper,
            IValidationHelper validationHelper,
            ICheckMappingHelper checkMappingHelper,
            IDboMappingHelper dboMappingHelper)
        {
            _logger = logger;
            // A missing "DBConnection" entry becomes an empty string rather than null; every
            // repository and connection in this class is built from this value.
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
            _workflowHelper = workflowHelper;
            _validationHelper = validationHelper;
            _checkMappingHelper = checkMappingHelper;
            _dboMappingHelper = dboMappingHelper;
            // The lookup runs once per instance, and every later call reuses the stored id.
            _breakdownMaintenanceModuleId = new OsmoguardRepo(_connectionString)
                .GetAcmModuleIdByModuleName("Breakdown Maintenance");
        }

        /// <inheritdoc />
        public bool CanHandle(int targetModuleId)
        {
            // Exact integer match; CreateRecordAsync itself never reads its targetModuleId
            // argument, so this check is the only place the target module matters.
            return targetModuleId == _breakdownMaintenanceModuleId;
        }

        /// <inheritdoc />
        public async Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields)
        {
            _logger.Information("Starting Breakdown Maintenance record creation for OrgId={OrgId}", orgId);

            // Every exception below lands in the outer catch and yields null. This includes
            // int.Parse on a non-numeric "db:site_id" such as "abc". Callers therefore get either
            // an id or null.
            try
            {
                // 1) Extract Site and Category IDs from resolved fields
                var siteId = resolvedFields.TryGetValue("db:site_id", out var siteStr)
                    ? int.Parse(siteStr)
                    : (int?)null;

                // targetModuleTypeId takes precedence, and "db:category_id" is read only when it
                // is null; for example targetModuleTypeId 5 with "db:category_id" = "9" gives
                // category 5.
                var categoryId = targetModuleTypeId
                    ?? (resolvedFields.TryGetValue("db:category_id", out var catStr)
                        ? int.Parse(catStr)
                        : (int?)null);

                // 2) Validate org, site, category, and get module ID
                var context = await _validationHelper.GetBreakdownMaintenanceValidationContextAsync(
                    orgId, siteId, categoryId, _connectionString).ConfigureAwait(false);
                // A failed validation returns null without throwing; context.ModuleId from a
                // successful result is used for workflow, category configuration and the audit
                // entry.
                if (!context.IsSuccess)
                {
                    _logger.Error("Validation failed: {Message}", context.Message);
                    return null;
                }

                // 3) Initialize workflow state
                var userRoles = new UsersRepo(_connectionString)
                    .GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                    .Where(r => r.AcmRoleId.HasValue)
                    .Select(r => r.AcmRoleId!.Value)
                    .ToList();

                // The workflow helper receives the category as a one-element string list under
                // "CategoryTypeId"; with no category the dictionary stays empty.
                var fireAdditionalData = new Dictionary<string, List<string>>();
                if (categoryId.HasValue)
                {
                    fireAdditionalData.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
                }

                var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                    orgId, context.ModuleId, createdByUserId, userRoles, fireAdditionalData).ConfigureAwait(false);

                // The state's name and type id go into both the record and its transition history,
                // so creation stops here if no initial state was resolved.
                if (!initialState.IsSuccess)
                {
                    _logger.Error("Workflow state initialization failed: {Message}", initialState.Message);
                    return null;
                }

                // 4) Generate UID using the correct ShortCode and pattern
                var uidShortCodes = new BreakdownMaintenanceShortCodesDto
                {
                    OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                    SiteShortCode = context.Site?.SiteShortCode,
                    BreakdownMaintenanceTypeShortCode = context.Category?.ShortCode,
                };

                // The short codes come from the validated context and are null wherever the
                // organisation, site or category object is absent.
                var bdmUid = await _validationHelper.GenerateBreakdownMaintenanceUidAsync(
                    orgId, uidShortCodes, _connectionString).ConfigureAwait(false);

                // 5) Build Breakdown Maintenance DBO
                var utcNow = DateTime.UtcNow;
                DateTime? dueDate = null;
                // Due date is optional: a missing key or a string that DateTime.TryParse rejects
                // leaves it null instead of failing creation.
                if (resolvedFields.TryGetValue("db:due_date", out var dateStr) &&
                    DateTime.TryParse(dateStr, out var parsedDate))
                {
                    dueDate = parsedDate;
                }

                // The null-forgiving operators do not guard anything: a null site or category
                // makes .Value throw InvalidOperationException here, which the outer catch turns
                // into null.
                var breakdownMaintenance = new BreakdownMaintenanceDbo
                {
                    OrganisationId = orgId,
                    SiteId = siteId!.Value,
                    CategoryId = categoryId!.Value,
                    Uid = bdmUid,
                    DueDate = dueDate,
                    BreakdownMaintenanceState = initialState.StateName,
                    BreakdownMaintenanceStateTypeId = initialState.StateTypeId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Activated
                };

                // Apply any additional db:* mappings from targetFieldMappings
                _dboMappingHelper.MapResolvedFieldsToDbo(breakdownMaintenance, resolvedFields);

                // 6) Fetch user and build initial transition history
                var auditUser = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
                // Only the first role, in the order the repository returned them, goes into the
                // history; a user with no roles gets null.
                int? acmRoleId = userRoles.Count > 0 ? userRoles.First() : (int?)null;

                // WorkflowStateId stays null and the trigger is "Create"; this one object is
                // serialized into the checks row and reused as the audit entry's transition data.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialState.StateName,
                    WorkflowStateId = null,
                    StateTypeId = initialState.StateTypeId,
                    Trigger = "Create",
                    UserId = createdByUserId,
                    UserName = auditUser?.DisplayName,
                    UserAcmRoleId = acmRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = auditUser?.Photo
                };

                // 7) Insert record + checks in a transaction
                using var conn = new MySqlConnection(_connectionString);
                // The record, checks and associations share this connection and the transaction
                // opened next; the using declarations dispose both when the method exits,
                // including after an exception that skips Commit.
                await conn.OpenAsync().ConfigureAwait(false);
                using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

                var bdmRepo = new BreakdownMaintenanceRepo(conn);
                var bdmId = await bdmRepo.InsertBreakdownMaintenanceAsync(breakdownMaintenance, transaction).ConfigureAwait(false);

                // A non-positive id counts as a failed insert, and rolling back here leaves
                // nothing written.
                if (bdmId <= 0)
                {
                    transaction.Rollback();
                    _logger.Error("Failed to insert Breakdown Maintenance record.");
                    return null;
                }

                // Build checks JSON from category configuration and resolved fields
                var categoryConfig = await new CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId!.Value).ConfigureAwait(false);
                // When no configuration row is found, null is passed as the configuration along
                // with the resolved fields.
                var checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);

                // Build initialActionChecks: parse source checksJson, embed transition history per check
                JToken? sourceTokenForActionChecks = null;
                // Parse errors are swallowed so that invalid checks JSON still lets the record be
                // created, with action and list-page checks left null.
                try { sourceTokenForActionChecks = JToken.Parse(checksJson); } catch { }
                string? initialActionChecksJson = null;
                string? listPageChecksJson = null;

                if (sourceTokenForActionChecks != null)
                {
                    // Both derived forms come from the same parsed token. The action-check form
                    // also embeds the creator's id and display name, the initial state name and
                    // the shared creation timestamp.
                    initialActionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                        sourceTokenForActionChecks, createdByUserId, auditUser?.DisplayName, initialState.StateName, utcNow);
                    listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(sourceTokenForActionChecks);
                }

                // TransitionHistory is stored as a JSON array holding the single creation entry.
                var bdmChecksDbo = new BreakdownMaintenanceChecksDbo
                {
                    BreakdownMaintenanceId = bdmId,
                    OrganisationId = orgId,
                    Checks = checksJson,
                    ActionChecks = initialActionChecksJson,
                    ListPageChecks = listPageChecksJson,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Activated,
                    TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistory })
                };

                // This insert uses the same transaction as the record, so if it throws, Commit is
                // never reached.
                await bdmRepo.InsertBreakdownMaintenanceChecksAsync(bdmChecksDbo, transaction).ConfigureAwait(false);

                // Sync module associations
                await ModuleAssociationHelper.SyncAssociationsAsync(
                    conn, transaction, orgId, _breakdownMaintenanceModuleId, bdmId, categoryId,
                    sourceTokenForActionChecks, createdByUserId).ConfigureAwait(false);

                // Commit comes only after the record, checks and associations are all written.
                transaction.Commit();

                _logger.Information<int, string>(
                    "Breakdown Maintenance {BdmId} created successfully (UID: {Uid})", bdmId, bdmUid);

                // Insert audit log (non-blocking - record already committed)
                try
                {
                    // The checks are parsed again for the audit entry; unlike the earlier silent
                    // parse, a failure here is logged as a warning and the entry is still written
                    // with null Checks.
                    JToken? auditCheckToken = null;
                    try { auditCheckToken = JToken.Parse(checksJson); }
                    catch (Exception parseEx) { _logger.Warning(parseEx, "Failed to parse checksJson for audit log (Breakdown Maintenance {BdmId}).", bdmId); }

                    // OldValue is null because this is a creation; NewValue carries only the
                    // checks and the due date.
                    var auditLogDbo = new AuditLogRecordsDbo
                    {
                        ModuleId = context.ModuleId,
                        EntityId = bdmId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogBreakdownMaintenanceDbo
                        {
                            Checks = auditCheckToken,
                            DueDate = dueDate
                        },
                        CreatedBy = createdByUserId,
                        CreatedByName = auditUser?.DisplayName,
                        CreatedOn = DateTime.UtcNow,
                        TransitionHistoryData = transitionHistory
                    };

                    // This write uses its own connection after the commit, so a failure here
                    // cannot undo the record.
                    await new AuditLogHistoryRepo(_connectionString)
                        .InsertAuditLogRecordAsync(auditLogDbo).ConfigureAwait(false);

                    _logger.Information<int>("Audit log inserted for Breakdown Maintenance {BdmId}", bdmId);
                }
                catch (Exception logEx)
                {
                    // The warning is the only trace of the failure; the method still returns the
                    // new id.
                    _logger.Warning(logEx, "Audit log insertion failed for Breakdown Maintenance {BdmId} (non-blocking)", bdmId);
                }

                return bdmId;
            }
            catch (Exception ex)
            {
                // Reached for any exception raised before the audit step, including after an
                // insert whose transaction was never committed.
                _logger.Error(ex, "Error creating Breakdown Maintenance record");
                return null;
            }
        }
    }
}

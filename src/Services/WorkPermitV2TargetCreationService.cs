/*
 * Creates a Work Permit V2 record from a dictionary of resolved field values when a trigger
 * targets that module. CreateRecordAsync first validates the org, site and category and sets up
 * the workflow state for a Create trigger. It then builds a Uid from the organisation, site and
 * category short codes. Next it inserts the permit, its job type row, its checks row and its
 * module associations in one MySQL transaction. After the commit it writes an audit log record and
 * publishes initial notifications; if either of those fails, the error is logged and the permit
 * stays. Any failure before the commit gives a null result, and success returns the new permit id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Serilog;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// Chosen through CanHandle, which compares against the module id looked up once in the
    /// constructor; the connection string and all helpers are fixed at construction.
    /// </summary>
    public class WorkPermitV2TargetCreationService : ITargetRecordCreationService
    {
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Falls back to an empty string when no DBConnection connection string is configured;
        /// every repository and connection in this class is built from it.
        /// </summary>
        private readonly string _connectionString;
        private readonly IWorkflowHelper _workflowHelper;
        private readonly IValidationHelper _validationHelper;
        private readonly ICheckMappingHelper _checkMappingHelper;
        private readonly IDboMappingHelper _dboMappingHelper;
        /// <summary>
        /// Resolved by module name once in the constructor, then used by CanHandle and as the
        /// module id passed to the association sync.
        /// </summary>
        private readonly int _workPermitV2ModuleId;
        private readonly IInitialNotificationPublisher _notificationPublisher;
        private readonly IInitialNotificationContextHelper _notificationContextHelper;

        public WorkPermitV2TargetCreationService(
            Serilog.ILogger logger,
            IConfiguration configuration,
            IWorkflowHelper workflowHelper,
            IValidationHelper validationHelper,
            ICheckMappingHelper checkMappingHelper,
            IDboMappingHelper dboMappingHelper,
            IInitialNotificationPublisher notificationPublisher,
            IInitialNotificationContextHelper notificationContextHelper)
        {
            _logger = logger;
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
            _workflowHelper = workflowHelper;
            _validationHelper = validationHelper;
            _checkMappingHelper = checkMappingHelper;
            _dboMappingHelper = dboMappingHelper;
            _notificationPublisher = notificationPublisher;
            _notificationContextHelper = notificationContextHelper;

            var taltetorRepo = new TaltetorRepo(_connectionString);
            // The id is cached in a readonly field, so a later change to the module table is not
            // seen until the service is constructed again.
            _workPermitV2ModuleId = taltetorRepo.GetAcmModuleIdByModuleName("Work Permit V2");
        }

        public bool CanHandle(int targetModuleId)
        {
            // Matches only the id cached at construction; targetModuleTypeId plays no part in
            // choosing this handler.
            return targetModuleId == _workPermitV2ModuleId;
        }

        public async Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields)
        {
            _logger.Information("Starting WorkPermitV2 record creation for OrgId={OrgId}", orgId);

            try
            {
                // 1. Parse parameters
                int? siteId = resolvedFields.TryGetValue("db:site_id", out var siteVal) ? int.Parse(siteVal) : (int?)null;
                // targetModuleTypeId takes precedence over db:category_id, and the field is read
                // only when the type id is null. A value that int.Parse rejects, here or in
                // db:site_id just above, throws, and the outer catch returns null.
                int? categoryId = targetModuleTypeId 
                    ?? (resolvedFields.TryGetValue("db:category_id", out var catVal) ? int.Parse(catVal) : (int?)null);

                // 2. Get validation context
                var validationContext = await _validationHelper.GetWorkPermitV2ValidationContextAsync(
                    orgId,
                    siteId,
                    categoryId,
                    _connectionString).ConfigureAwait(false);

                // The validation context supplies the module id, organisation and site used for
                // the Uid and every later insert, so nothing else runs when it reports failure.
                if (!validationContext.IsSuccess)
                {
                    _logger.Error("WorkPermitV2 validation failed: {Message}", validationContext.Message);
                    return null;
                }

                // 3. Get user roles for workflow
                var usersRepo = new UsersRepo(_connectionString);
                var rolesDbo = usersRepo.GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId);
                // Roles whose AcmRoleId is null are dropped, so a user with no mapped roles passes
                // an empty list to the workflow initialisation.
                var userRoles = rolesDbo.Where(r => r.AcmRoleId.HasValue).Select(r => r.AcmRoleId.Value).ToList();

                // 4. Initialize workflow state for Create trigger
                var initialModifiers = new Dictionary<string, List<string>>();
                // The category reaches the workflow as a string modifier. For example, categoryId
                // 7 becomes CategoryTypeId = ["7"]. With no category, the modifier dictionary
                // stays empty.
                if (categoryId.HasValue)
                {
                    initialModifiers.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
                }

                // Resolves the starting state for the Create trigger. Its StateName and
                // StateTypeId are written to the permit row and the transition history, and its
                // Notifications decide whether anything is published after commit.
                var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                    orgId,
                    validationContext.ModuleId,
                    createdByUserId,
                    userRoles,
                    initialModifiers).ConfigureAwait(false);

                if (!initialState.IsSuccess)
                {
                    _logger.Error("WorkPermitV2 workflow state initialization failed: {Message}", initialState.Message);
                    return null;
                }

                // 5. Generate Uid
                var wpRepo = new WorkPermitV2Repo(new MySqlConnection(_connectionString));
                // If no category came from either source, categoryId!.Value throws here and the
                // outer catch returns null, so from this point a category is required.
                var workPermitTypeShortCode = await wpRepo.GetWorkPermitCategoryShortCodeByIdAsync(orgId, categoryId!.Value, validationContext.ModuleId).ConfigureAwait(false);

                // The organisation and site short codes come from the validation context and are
                // null when those objects are missing; the category short code comes from the
                // lookup just above.
                var shortCodes = new WorkPermitShortCodesDTO
                {
                    OrganisationShortCode = validationContext.Organisation?.OrganisationShortCode,
                    SiteShortCode = validationContext.Site?.SiteShortCode,
                    WorkPermitTypeShortCode = workPermitTypeShortCode
                };

                // The Uid is generated before the transaction below is opened, so it is produced
                // even if the inserts later fail.
                var workPermitUid = await _validationHelper.GenerateWorkPermitV2UidAsync(orgId, shortCodes, _connectionString).ConfigureAwait(false);

                // 6. Build DBO mapping
                var utcNow = DateTime.UtcNow;
                // DateTime.TryParse reads db:due_date, db:start_date and db:end_date with the
                // current culture. A missing or unparseable due date stays null, while start and
                // end fall back to utcNow. For example, no db:end_date gives an EndDate equal to
                // CreatedOn.
                DateTime? dueDate = resolvedFields.TryGetValue("db:due_date", out var dueStr) && DateTime.TryParse(dueStr, out var dueDt) ? dueDt : null;
                DateTime startDate = resolvedFields.TryGetValue("db:start_date", out var startStr) && DateTime.TryParse(startStr, out var startDt) ? startDt : utcNow;
                DateTime endDate = resolvedFields.TryGetValue("db:end_date", out var endStr) && DateTime.TryParse(endStr, out var endDt) ? endDt : utcNow;

                // SiteId is stored as 0 when db:site_id is absent. All timestamps share the single
                // utcNow value, so created, modified and the defaulted start and end dates agree
                // exactly.
                var workPermit = new WorkPermitV2Dbo
                {
                    OrganisationId = orgId,
                    SiteId = siteId ?? 0,
                    Uid = workPermitUid,
                    DueDate = dueDate,
                    StartDate = startDate,
                    EndDate = endDate,
                    WorkPermitState = initialState.StateName,
                    WorkPermitStateTypeId = initialState.StateTypeId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Active
                };

                // Map resolved fields (e.g. description, or custom columns)
                _dboMappingHelper.MapResolvedFieldsToDbo(workPermit, resolvedFields);

                // Build transition history and audit log data
                var userDetails = await usersRepo.GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
                // The first role in the list represents the creator in the transition history;
                // with no roles it is null.
                int? createdUserAcmRoleId = userRoles.Count > 0 ? userRoles.First() : null;

                // Records the Create transition into the initial state. It is stored only as part
                // of the audit log record written after commit.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    WorkflowStateId = null,
                    StateName = initialState.StateName,
                    StateTypeId = initialState.StateTypeId,
                    Trigger = "Create",
                    UserId = createdByUserId,
                    UserName = userDetails?.DisplayName,
                    UserAcmRoleId = createdUserAcmRoleId,
                    TransitionedAt = utcNow,
                    CreatedByPicture = userDetails?.Photo
                };

                // 7. & 8. Execute Multi-Table Inserts inside Transaction
                using (var conn = new MySqlConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // Every insert below passes this transaction, so the permit, job type, checks
                    // and associations commit together. An exception before Commit leaves them
                    // uncommitted and reaches the outer catch, which returns null.
                    using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                    {
                        // A second repository bound to the open connection. The wpRepo above holds
                        // its own separate connection and is used only for the short code lookup.
                        var wpRepoInTx = new WorkPermitV2Repo(conn);

                        // 1. work_permits_v2
                        var workPermitId = await wpRepoInTx.InsertWorkPermitV2Async(workPermit, transaction).ConfigureAwait(false);
                        // A non-positive id is treated as a failed insert, so the transaction is
                        // rolled back before returning null.
                        if (workPermitId <= 0)
                        {
                            transaction.Rollback();
                            _logger.Error("Failed to insert WorkPermitV2 record.");
                            return null;
                        }

                        // 2. work_permits_v2_job_types
                        var jobTypes = new List<WorkPermitV2JobTypeDbo>
                        {
                            new WorkPermitV2JobTypeDbo
                            {
                                // Exactly one job type row is created, linking the new permit id
                                // to the single category.
                                WorkPermitId = workPermitId,
                                CategoryId = categoryId!.Value,
                                CreatedOn = utcNow,
                                ModifiedOn = utcNow,
                                CreatedBy = createdByUserId,
                                ModifiedBy = createdByUserId,
                                Status = RecordStatus.Active
                            }
                        };
                        await wpRepoInTx.InsertWorkPermitV2JobTypesAsync(jobTypes, transaction).ConfigureAwait(false);

                        // 3. work_permits_v2_checks
                        var configRepo = new CategoryConfigurationsRepo(_connectionString);
                        // This repository is built from the connection string rather than conn, so
                        // the configuration read is not part of the transaction. A missing
                        // configuration passes null to the check mapping.
                        var categoryConfig = await configRepo.GetCategoryConfigurationByIdAsync(orgId, validationContext.ModuleId, categoryId!.Value).ConfigureAwait(false);
                        // checksJson is the full checks document stored on the checks row. After
                        // commit it is reused for the audit log and for the notification actor
                        // context.
                        string checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);

                        // Parse checksJson into a JToken to build actionChecks and listPageChecks
                        JToken? checksToken = null;
                        // A parse failure is swallowed here and leaves checksToken null. The
                        // derived action and list page columns then stay null, while the raw
                        // checksJson is still stored.
                        try
                        {
                            checksToken = JToken.Parse(checksJson);
                        }
                        catch
                        {
                        }

                        string? actionChecksJson = null;
                        string? listPageChecksJson = null;
                        if (checksToken != null)
                        {
                            // The action checks take the creator id, their display name, the
                            // initial state name and utcNow as their starting data. The list page
                            // form is built from the same token.
                            actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                                checksToken,
                                createdByUserId,
                                userDetails?.DisplayName,
                                initialState.StateName,
                                utcNow);
                            listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(checksToken);
                        }

                        // Holds three forms of the same checks: the raw JSON, the action form and
                        // the list page form. The last two are null when parsing failed.
                        var checksDbo = new WorkPermitV2ChecksDbo
                        {
                            WorkPermitId = workPermitId,
                            OrganisationId = orgId,
                            Checks = checksJson, // Full canonical checks JSON
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = createdByUserId,
                            ModifiedBy = createdByUserId,
                            Status = RecordStatus.Active
                        };
                        await wpRepoInTx.InsertWorkPermitV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);

                        // Associations run on the same connection and transaction, so they commit
                        // or roll back with the permit rows. They get the checks parsed above, or
                        // null when the JSON did not parse.
                        await ModuleAssociationHelper.SyncAssociationsAsync(
                            conn,
                            transaction,
                            orgId,
                            _workPermitV2ModuleId,
                            workPermitId,
                            categoryId,
                            checksToken,
                            createdByUserId)
                            .ConfigureAwait(false);

                        // 4. Commit Transaction
                        transaction.Commit();

                        // From here the permit is committed, so each later step only logs on
                        // failure and the method still returns workPermitId.
                        _logger.Information("WorkPermitV2 {WorkPermitId} created successfully (UID: {Uid})", workPermitId, workPermitUid);

                        // 5. Initialize an audit trail log
                        try
                        {
                            JToken? jCheckData = null;
                            // checksJson is parsed again for the audit record. A failure is only
                            // logged, and the audit snapshot then carries null checks.
                            try { jCheckData = JToken.Parse(checksJson); } catch (Exception ex) { _logger.Warning(ex, "Failed to parse checksJson for audit log (WorkPermitV2 {WorkPermitId}).", workPermitId); }
                            // The audit NewValue is an anonymous object holding the checks and the
                            // initial state name, and OldValue is null because this is a creation.
                            var workPermitMetadata = new { checks = jCheckData, currentState = initialState.StateName };

                            var auditLogRecord = new AuditLogRecordsDbo
                            {
                                ModuleId = validationContext.ModuleId,
                                EntityId = workPermitId,
                                OrganisationId = orgId,
                                OldValue = null,
                                NewValue = workPermitMetadata,
                                CreatedBy = createdByUserId,
                                CreatedByName = userDetails?.DisplayName,
                                CreatedOn = DateTime.UtcNow,
                                TransitionHistoryData = transitionHistory
                            };

                            // The audit write uses its own repository after the commit, so a
                            // failure here leaves the committed permit in place and is logged only
                            // as a warning.
                            var auditLogRepo = new AuditLogHistoryRepo(_connectionString);
                            await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);
                        }
                        catch (Exception auditEx)
                        {
                            _logger.Warning(auditEx, "Audit log insertion failed for WorkPermitV2 {WorkPermitId} (non-blocking)", workPermitId);
                        }

                        try
                        {
                            // Publishing happens only when the initial workflow state lists at
                            // least one notification; a null list counts as none.
                            if (initialState.Notifications?.Count > 0)
                            {
                                var common = await _notificationContextHelper.LoadAsync(orgId).ConfigureAwait(false);
                                // For example, orgId 5 and workPermitId 42 give
                                // <base>/#/work-permit-v2/view-work-permit/5/42?dlType=viewWorkPermitV2,
                                // where the base comes from common.PortalUrl with the
                                // Portal:BaseUrl key.
                                var permitViewLink =
                                    $"{common.PortalUrl("Portal:BaseUrl")}/#/work-permit-v2/view-work-permit/{orgId}/{workPermitId}?dlType=viewWorkPermitV2";
                                // The permit id and the view link are each supplied under two keys
                                // that carry the same value, alongside the org id and the email
                                // footer from the loaded context.
                                var notificationParameters = new Dictionary<string, string>
                                {
                                    ["workPermitId"] = workPermitId.ToString(),
                                    ["workPermitV2Id"] = workPermitId.ToString(),
                                    ["orgId"] = orgId.ToString(),
                                    ["viewLink"] = permitViewLink,
                                    ["workPermitLink"] = permitViewLink,
                                    ["emailFooter"] = common.EmailFooter
                                };

                                // The batch is tagged with the work_permit_v2 entity type and the
                                // validated module id. Its actor context is built from the raw
                                // checksJson string, not from the parsed token.
                                await _notificationPublisher.PublishAsync(new InitialNotificationBatch
                                {
                                    EntityType = "work_permit_v2",
                                    OrgId = orgId,
                                    ModuleId = validationContext.ModuleId,
                                    RecordId = workPermitId,
                                    CreatedByUserId = createdByUserId,
                                    Parameters = notificationParameters,
                                    ActorContext = TargetActorContextHelper.FromChecks(checksJson),
                                    Notifications = initialState.Notifications ?? new()
                                }).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged as an error, but the committed id is still
                            // returned, so the caller sees success even when no notification went
                            // out.
                            _logger.Error(ex, "Initial notifications failed for committed WorkPermitV2 {WorkPermitId}", workPermitId);
                        }

                        return workPermitId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Turns anything thrown outside the two post-commit try blocks into a null result,
                // such as parse failures, helper errors or insert errors before Commit. Errors
                // inside the audit and notification blocks are caught there and never reach this
                // point.
                _logger.Error(ex, "Error creating WorkPermitV2 record");
                return null;
            }
        }
    }
}

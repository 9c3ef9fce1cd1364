/*
 * Creates a Safety Alert and its related rows from a dictionary of resolved field values, then
 * reports whether it succeeded by returning the new alert id or null. CreateRecordAsync first
 * works out the site and category and validates them. It then sets up the initial workflow state
 * and generates a UID. Inside one MySQL transaction it writes the alert, its checks row, the
 * module associations and any assignees. After the commit, an audit record and the initial
 * notifications are attempted, and their failures are only logged. The module id that CanHandle
 * compares against is looked up once, in the constructor, and is also passed to the association
 * sync.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services;

/// <summary>
/// Service responsible for creating Safety Alert records in the database.
/// Handles the creation of records in the following tables:
/// - Safety alerts
/// - Safety alert checks
///
/// Uses the helper services (IWorkflowHelper, IValidationHelper, ICheckMappingHelper) to ensure proper workflow,
/// status validation, and UID generation.
/// </summary>
public class SafetyAlertsTargetCreationService : ITargetRecordCreationService
{
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly IValidationHelper _validationHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    /// <summary>
    /// Module id found by name when the service is built, so it stays fixed for the lifetime of
    /// this instance.
    /// </summary>
    private readonly int _safetyAlertsModuleId;
    private readonly IInitialNotificationPublisher _notificationPublisher;
    private readonly IInitialNotificationContextHelper _notificationContextHelper;

    public SafetyAlertsTargetCreationService(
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
        // A missing "DBConnection" entry becomes an empty string rather than null, so the
        // repositories built below receive that empty string.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _workflowHelper = workflowHelper;
        _validationHelper = validationHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;
        _notificationPublisher = notificationPublisher;
        _notificationContextHelper = notificationContextHelper;

        // Runs a database lookup inside the constructor, so creating the service needs the
        // database to be reachable.
        var orgRepo = new TaltetorRepo(_connectionString);
        _safetyAlertsModuleId = orgRepo.GetAcmModuleIdByModuleName("Safety Alerts");
    }

    #region Public Methods

    /// <summary>
    /// Checks if this service can handle the given target module ID.
    /// </summary>
    public bool CanHandle(int targetModuleId) => targetModuleId == _safetyAlertsModuleId;

    /// <summary>
    /// Creates a new Safety Alert record with all related child records.
    /// </summary>
    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        // Every failure path below logs the reason and returns null instead of throwing, so
        // callers only see the result as an id or null.
        _logger.Information("Starting Safety Alert record creation for OrgId={OrgId}", orgId);

        try
        {
            // Step 1: Extract required fields from resolvedFields
            var siteId = resolvedFields.TryGetValue("db:site_id", out var siteIdStr) ? int.Parse(siteIdStr) : (int?)null;
            // An explicit targetModuleTypeId takes precedence over the resolved field; for
            // example, targetModuleTypeId 4 with "db:category_id" = "9" gives category 4. A
            // non-numeric site or category string makes int.Parse throw, which the outer catch
            // turns into a null result.
            var categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var catIdStr) ? int.Parse(catIdStr) : (int?)null);

            // Step 2: Validate site and category (required for Safety Alerts)
            var validationContext = await _validationHelper.GetSafetyAlertValidationContextAsync(
                orgId,
                siteId,
                categoryId,
                _connectionString).ConfigureAwait(false);

            // Validation also supplies validationContext.ModuleId, which is used for the workflow,
            // the category configuration, the audit record and the notification batch.
            if (!validationContext.IsSuccess)
            {
                _logger.Error("Safety Alert validation failed: {Message}", validationContext.Message);
                return null;
            }

            // Keeps only the creator's ACM roles that have a value; this list drives workflow
            // initialisation and the actor role recorded in history.
            var userRoles = new UsersRepo(_connectionString)
                .GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                .Where(r => r.AcmRoleId.HasValue)
                .Select(r => r.AcmRoleId!.Value)
                .ToList();

            // The category is passed to workflow initialisation as a one-item "CategoryTypeId"
            // filter; with no category, the filter dictionary stays empty.
            var filterValues = new Dictionary<string, List<string>>();
            if (categoryId.HasValue)
                filterValues.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });

            var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                orgId,
                validationContext.ModuleId,
                createdByUserId,
                userRoles,
                filterValues).ConfigureAwait(false);

            // Besides the state name and type, the initial state carries the notification list
            // that Step 11 publishes.
            if (!initialState.IsSuccess)
            {
                _logger.Error("Safety Alert workflow state initialization failed: {Message}", initialState.Message);
                return null;
            }

            // Step 4: Generate unique safety alert UID
            var safetyAlertUid = await _validationHelper.GenerateSafetyAlertUidAsync(
                orgId,
                siteId,
                categoryId!.Value,
                _connectionString).ConfigureAwait(false);

            _logger.Information("Safety Alert Uid: {Uid}", safetyAlertUid);

            // Step 5: Prepare safety alert record
            var utcNow = DateTime.UtcNow;

            // Description starts empty and may be overwritten by the field mapping that follows,
            // since the audit metadata later reads alert.Description after that mapping.
            var alert = new SafetyAlertsDbo
            {
                OrganisationId = orgId,
                SiteId = siteId!.Value,
                CategoryId = categoryId.Value,
                Uid = safetyAlertUid,
                Description = string.Empty,
                AlertState = initialState.StateName,
                AlertStateTypeId = initialState.StateTypeId,
                ReportedBy = createdByUserId,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            // Step 6: Apply field mappings to safety alert model
            _dboMappingHelper.MapResolvedFieldsToDbo(alert, resolvedFields);

            // Step 9: Build audit trail inputs
            var auditUser = await new UsersRepo(_connectionString)
                .GetUserDetailsAsync(createdByUserId, orgId).ConfigureAwait(false);
            // Only the first of the creator's roles is recorded as the acting role; with no roles
            // it is null.
            var actorRole = userRoles.Count > 0 ? userRoles.First() : (int?)null;

            // Goes into the checks row's TransitionHistory column, serialised as a one-element
            // list, and has no workflow state id.
            var transitionHistoryEntry = new TransitionHistoryEntryDbo
            {
                StateName       = initialState.StateName,
                WorkflowStateId = null,
                StateTypeId     = initialState.StateTypeId,
                Trigger         = "Create",
                UserId          = createdByUserId,
                UserName        = auditUser?.DisplayName,
                UserAcmRoleId   = actorRole,
                Comments        = null,
                TransitionedAt  = utcNow,
                CreatedByPicture = auditUser?.Photo
            };

            // Mirrors the entry above but is attached to the audit log record after commit, so the
            // audit log carries the same "Create" transition.
            var auditTransitionHistory = new AuditLogTransitionHistoryDbo
            {
                StateName       = initialState.StateName,
                WorkflowStateId = null,
                StateTypeId     = initialState.StateTypeId,
                Trigger         = "Create",
                UserId          = createdByUserId,
                UserName        = auditUser?.DisplayName,
                UserAcmRoleId   = actorRole,
                TransitionedAt  = utcNow,
                CreatedByPicture = auditUser?.Photo
            };

            // Step 10: Execute insertions in a single transaction
            using var conn = new MySqlConnection(_connectionString);
            // The alert, checks, associations and assignees below share this connection and
            // transaction, so they commit or roll back together.
            await conn.OpenAsync();

            using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

            // 10a. Insert safety alert record
            var safetyAlertsRepo = new SafetyAlertsRepo(_connectionString);
            var alertId = await safetyAlertsRepo.InsertSafetyAlertAsync(alert, conn, transaction).ConfigureAwait(false);

            // A non-positive id means the insert did not produce a row, so nothing further is
            // written and the transaction is rolled back.
            if (alertId <= 0)
            {
                transaction.Rollback();
                _logger.Error("Failed to insert Safety Alert record.");
                return null;
            }

            // 10c. Fetch configured checks and map target fields from event checks.
            var categoryConfigurationsRepo = new CategoryConfigurationsRepo(_connectionString);
            // This read uses its own repository built from the connection string, not the open
            // transaction, and may return null, which is passed on as a null configuration.
            var categoryConfiguration = await categoryConfigurationsRepo
                .GetCategoryConfigurationByIdAsync(orgId, validationContext.ModuleId, categoryId!.Value)
                .ConfigureAwait(false);

            // The resolved JSON is stored as-is in the Checks column even if it cannot be parsed
            // below.
            var checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfiguration?.Configuration, resolvedFields);

            // Build split fields from the full checks payload
            JToken? checksToken = null;
            // Malformed checks JSON is swallowed here, which leaves ActionChecks and
            // ListPageChecks null and gives the association sync an empty object.
            try { checksToken = JToken.Parse(checksJson); } catch { /* malformed — split fields will be null */ }

            string? actionChecksJson  = null;
            string? listPageChecksJson = null;
            if (checksToken is not null)
            {
                // The action checks are stamped with the creator, the creator's display name, the
                // initial state and the same timestamp used for the alert.
                actionChecksJson   = ChecksFormatHelper.BuildInitialActionChecksJson(
                    checksToken, createdByUserId, auditUser?.DisplayName, initialState.StateName, utcNow);
                listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(checksToken);
            }

            // 10d. Insert safety alert checks record (split columns)
            var alertChecks = new SafetyAlertChecksDbo
            {
                SafetyAlertId = alertId,
                OrganisationId = orgId,
                Checks = checksJson,
                ActionChecks = actionChecksJson,
                ListPageChecks = listPageChecksJson,
                TransitionHistory = JsonConvert.SerializeObject(new List<TransitionHistoryEntryDbo> { transitionHistoryEntry }),
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };
            await safetyAlertsRepo.InsertSafetyAlertChecksAsync(alertChecks, conn, transaction).ConfigureAwait(false);

            // An empty JObject stands in for unparseable checks, so the sync still runs with no
            // check data.
            var associationChecks = checksToken ?? new JObject();
            var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                conn,
                transaction,
                orgId,
                _safetyAlertsModuleId,
                alertId,
                categoryId,
                associationChecks,
                createdByUserId).ConfigureAwait(false);

            // A failed association sync rolls back the alert and checks inserted above, so no
            // partial alert is committed.
            if (!synced)
            {
                transaction.Rollback();
                _logger.Error("Failed to sync Safety Alert module associations for AlertId={AlertId}", alertId);
                return null;
            }

            // Assignees come from the resolved fields, not from the checks JSON; an empty list
            // skips the insert entirely.
            var assignedUserIds = ResolveAssignedUserIds(resolvedFields);
            if (assignedUserIds.Any())
            {
                var assignees = assignedUserIds.Select(userId => new SafetyAlertsAssigneesDbo
                {
                    SafetyAlertId = alertId,
                    AssignedTo = userId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdByUserId,
                    ModifiedBy = createdByUserId,
                    Status = RecordStatus.Active
                }).ToList();

                // Every assignee row shares the alert's timestamp and creator; duplicate ids were
                // already removed by ResolveAssignedUserIds.
                await safetyAlertsRepo.InsertSafetyAlertAssigneesAsync(assignees, conn, transaction).ConfigureAwait(false);
            }



            // 10f. Commit transaction
            transaction.Commit();

            // From here on, the alert is committed and the method returns its id even if the audit
            // log or notifications fail.
            _logger.Information("Safety Alert {AlertId} created successfully (UID: {Uid})", alertId, safetyAlertUid);

            // Audit log (non-blocking after commit)
            try
            {
                JToken? auditChecksToken = null;
                // The checks are parsed again for the audit copy; a parse failure only logs a
                // warning and leaves Checks null in the metadata.
                try { auditChecksToken = JToken.Parse(checksJson); } catch (Exception ex) { _logger.Warning(ex, "Failed to parse checksJson for Safety Alert audit log (Alert {AlertId}).", alertId); }

                // Resolve assigned user names for the audit log
                var assignedUserNames = new List<string>();
                if (assignedUserIds.Any())
                {
                    // Assigned names are read outside the committed transaction, after the
                    // assignee rows already exist.
                    var assignedUsers = await safetyAlertsRepo.GetUsersByIdsAsync(assignedUserIds).ConfigureAwait(false);
                    assignedUserNames = assignedUsers.Select(u => u.UserName).ToList();
                }

                var safetyAlertMetadata = new AuditLogSafetyAlertsDbo
                {
                    Description = alert.Description,
                    AlertTimestamp = alert.AlertTimestamp,
                    DueDate = alert.DueDate,
                    AssignedTo = assignedUserNames,
                    Checks = auditChecksToken
                };

                // CreatedOn takes a fresh UtcNow here, so it can differ slightly from the alert's
                // own timestamps.
                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = validationContext.ModuleId,
                    EntityId = alertId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = safetyAlertMetadata,
                    CreatedBy = createdByUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditTransitionHistory
                };

                var auditLogRepo = new AuditLogHistoryRepo(_connectionString);
                await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);
                _logger.Information("Audit log inserted for Safety Alert {AlertId}", alertId);
            }
            catch (Exception ex)
            {
                // Audit failures are logged as warnings and do not change the result returned to
                // the caller.
                _logger.Warning(ex, "Audit log insertion failed for Safety Alert {AlertId} (non-blocking)", alertId);
            }

            // ===== Step 11: Publish initial notifications (POST-CREATE, non-blocking) =====
            try
            {
                // Nothing is published unless the initial workflow state lists at least one
                // notification; a null list counts as none.
                if (initialState.Notifications?.Count > 0)
                {
                    // Supplies the portal base URL and email footer used in the parameters below.
                    var notifyCtx = await _notificationContextHelper.LoadAsync(orgId).ConfigureAwait(false);
                    // Most values are read from the checks JSON by label; the description comes
                    // from the first matching label among the four listed.
                    var safetyParams = new Dictionary<string, string>
                    {
                        ["alertId"]         = alertId.ToString(),
                        ["orgId"]           = orgId.ToString(),
                        ["alertLink"]       = $"{notifyCtx.PortalUrl("Portal:BaseUrl")}/#/safety-alerts-v2/edit-safety-alert-v2/{alertId}",
                        ["EmailFooter"]     = notifyCtx.EmailFooter,
                        ["UserName"]        = auditUser?.DisplayName ?? string.Empty,
                        ["description"]     = InitialNotificationCommonContext.ReadCheck(checksJson,
                                                  new[] { "Incident description", "Alert Description", "Description", "Short Description of Incident" }),
                        ["Department"]      = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.DepartmentCheckLabels),
                        ["Section"]         = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.SectionCheckLabels),
                        ["AssignedTo"]      = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.AssignedToUserCheckLabels),
                        ["AssignedToSectionIncharge"] = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.AssignedToSectionInchargeCheckLabels),
                        ["AssignedToDso"]   = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.AssignedToDsoCheckLabels),
                        ["AssignedToAso"]   = InitialNotificationCommonContext.ReadCheck(checksJson, ConstantsDBO.AssignedToAsoCheckLabels),
                    };
                    // A blank DSO assignee is shown as "NA" in notifications; the other assignment
                    // fields are left as read.
                    if (string.IsNullOrWhiteSpace(safetyParams["AssignedToDso"])) safetyParams["AssignedToDso"] = "NA";

                    // The actor context is derived from the same checks JSON, and the batch
                    // carries the workflow's notification definitions unchanged.
                    await _notificationPublisher.PublishAsync(new InitialNotificationBatch
                    {
                        EntityType      = "safety_alerts",
                        OrgId           = orgId,
                        ModuleId        = validationContext.ModuleId,
                        RecordId        = alertId,
                        CreatedByUserId = createdByUserId,
                        Parameters      = safetyParams,
                        ActorContext    = TargetActorContextHelper.FromChecks(checksJson),
                        Notifications   = initialState.Notifications
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Logged at error level but not rethrown, so the committed alert id is still
                // returned.
                _logger.Error(ex, "Initial notifications failed for committed Safety Alert {AlertId}", alertId);
            }

            return alertId;
        }
        catch (Exception ex)
        {
            // Catches anything thrown before or during the transaction, including parse errors and
            // repository exceptions; no Commit has run on these paths, so the method returns null.
            _logger.Error(ex, "Error creating Safety Alert record");
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Returns null for a null dictionary, a missing key, or a value that is not an integer; for
    /// example, "12" gives 12 and "12a" gives null.
    /// </summary>
    private static int? TryGetInt(Dictionary<string, string>? fields, string key)
    {
        if (fields is null)
            return null;

        return fields.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Looks up the assignee value under three keys in order: "db:assigned_to", then
    /// "db:assigned_to_id", then "assigned_to". The first key present wins, even when its value is
    /// blank.
    /// </summary>
    private static List<int> ResolveAssignedUserIds(Dictionary<string, string>? resolvedFields)
    {
        string? rawValue = null;
        if (resolvedFields is null ||
            (!resolvedFields.TryGetValue("db:assigned_to", out rawValue)
             && !resolvedFields.TryGetValue("db:assigned_to_id", out rawValue)
             && !resolvedFields.TryGetValue("assigned_to", out rawValue)))
        {
            return new List<int>();
        }

        // A blank or whitespace value means no assignees, rather than a parse attempt.
        if (string.IsNullOrWhiteSpace(rawValue))
            return new List<int>();

        // Handle both multiselect dropdown arrays and single IDs.
        try
        {
            // JSON is tried first; for example, ["12", 7, "x", 12] parses as an array and yields
            // [12, 7], since "x" becomes 0 and is filtered out, and the duplicate 12 is dropped.
            var token = JToken.Parse(rawValue);
            if (token is JArray jarr)
            {
                return jarr
                    .Select(x => int.TryParse(x.ToString(), out var id) ? id : 0)
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList();
            }

            // A single JSON value such as 42 or "42" gives [42]. A non-positive value such as 0
            // falls through to the comma split, which filters it out again.
            if (int.TryParse(token.ToString(), out var singleId) && singleId > 0)
                return new List<int> { singleId };
        }
        catch { /* not valid JSON, fall back to comma-separated IDs */ }

        // Fallback for values that are not a JSON array or a positive single id; for example,
        // "5,abc, 9" fails to parse as JSON and splits into [5, 9], with entries trimmed,
        // non-numbers dropped and duplicates removed.
        return rawValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x.Trim(), out var id) ? id : 0)
            .Where(x => x > 0)
            .Distinct()
            .ToList();
    }
}

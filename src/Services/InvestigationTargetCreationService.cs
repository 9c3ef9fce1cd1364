/*
 * Creates an investigation record from trigger-resolved fields, together with its checks row and
 * module associations, inside one MySQL transaction, then writes an audit log entry and publishes
 * initial notifications after commit. CreateRecordAsync validates site and category, gets the
 * starting workflow state from the creator's roles, generates a UID, builds the record, and
 * inserts the record, checks and associations in that order on one connection and transaction. The
 * module id looked up once at construction drives both CanHandle and the association sync.
 * Failures before commit return null, and failures after commit are only logged, so a committed
 * record's id is still returned.
 */
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Fir;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;
using Microsoft.Extensions.Configuration;

namespace TELMEVO.ModuleTriggerEngine.Services;


/// <summary>
/// Concrete implementation of ITargetRecordCreationService for Investigation records.
/// Handles all validation, workflow state initialization, and database creation atomically.
/// </summary>
public class InvestigationTargetCreationService : ITargetRecordCreationService
{
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly IValidationHelper _validationHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    /// <summary>
    /// Module id of the module named "Investigations", resolved once in the constructor; CanHandle
    /// and the association sync both use it.
    /// </summary>
    private readonly int _investigationModuleId;
    private readonly IInitialNotificationPublisher _notificationPublisher;
    private readonly IInitialNotificationContextHelper _notificationContextHelper;

    /// <summary>
    /// Queries through OsmoguardRepo while the service is being constructed; if the connection
    /// string is missing, an empty string is used instead of null.
    /// </summary>
    public InvestigationTargetCreationService(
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
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _workflowHelper = workflowHelper;
        _validationHelper = validationHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;
        _notificationPublisher = notificationPublisher;
        _notificationContextHelper = notificationContextHelper;
        
        // Pre-populate Module ID
        _investigationModuleId = new OsmoguardRepo(_connectionString ?? string.Empty)
            .GetAcmModuleIdByModuleName("Investigations");
    }

    public bool CanHandle(int targetModuleId)
    {
        // A service is picked for a target module only when the id equals the one resolved at
        // construction.
        return targetModuleId == _investigationModuleId;
    }

    /// <summary>
    /// Returns the new investigation id, or null when parsing, validation, workflow initialization
    /// or the core insert fails; the outer catch logs any exception and turns it into null.
    /// </summary>
    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        _logger.Information("Starting Investigation record creation for OrgId={OrgId}", orgId);

        try
        {
            // 1. Extract resolved values
            var siteId = resolvedFields.TryGetValue("db:site_id", out var sidStr) ? int.Parse(sidStr) : (int?)null;
            // The explicit module type id wins over the resolved field: with targetModuleTypeId 7
            // and db:category_id "3", categoryId is 7. A non-numeric value makes int.Parse throw,
            // and the outer catch returns null.
            var categoryId = targetModuleTypeId ?? (resolvedFields.TryGetValue("db:category_id", out var cidStr) ? int.Parse(cidStr) : (int?)null);

            // 2. Validate context
            var context = await _validationHelper.GetInvestigationValidationContextAsync(
                orgId, siteId, categoryId, _connectionString!);
            // Validation runs before any write, so a failure here leaves the database untouched.
            if (!context.IsSuccess)
            {
                _logger.Error("Validation failed: {Message}", context.Message);
                return null;
            }

            // 3. Initialize workflow state
            var userRoles = new UsersRepo(_connectionString!)
                .GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
                .Where(r => r.AcmRoleId.HasValue)
                .Select(r => r.AcmRoleId!.Value)
                .ToList();

            // The category goes to the workflow helper as a one-element string list under
            // "CategoryTypeId"; with no category the dictionary stays empty.
            var processParams = new Dictionary<string, List<string>>();
            if (categoryId.HasValue)
            {
                processParams.Add("CategoryTypeId", new List<string> { categoryId.Value.ToString() });
            }

            // userRoles holds only the creator's ACM role ids that have a value; with the org and
            // module they determine the starting state, whose name and type id go onto the record
            // and the transition history.
            var initialState = await _workflowHelper.InitializeWorkflowStateAsync(
                orgId, context.ModuleId, createdByUserId, userRoles, processParams)
                .ConfigureAwait(false);

            if (!initialState.IsSuccess)
            {
                _logger.Error("Workflow state initialization failed: {Message}", initialState.Message);
                return null;
            }

            // 4. Generate unique UID
            var shortCodes = new InvestigationShortCodesDto
            {
                OrganisationShortCode = context.Organisation?.OrganisationShortCode,
                SiteShortCode = context.Site?.SiteShortCode,
                CategoryShortCode = context.Category?.ShortCode
            };
            // Generated before the transaction opens, from the organisation, site and category
            // short codes, any of which is null if the context lacks that entity.
            var investigationUid = await _validationHelper.GenerateInvestigationUidAsync(
                orgId, shortCodes, _connectionString!);

            // 5. Build DBO
            var utcNow = DateTime.UtcNow;
            // siteId and categoryId must both be set by now; a null makes .Value throw and the
            // outer catch returns null. CreatedOn and ModifiedOn share one timestamp, which is
            // reused for the checks row and the initial action checks.
            var investigation = new InvestigationDbo
            {
                OrganisationId = orgId,
                SiteId = siteId!.Value,
                CategoryId = categoryId!.Value,
                InvestigationUid = investigationUid,
                InvestigationState = initialState.StateName,
                InvestigationStateTypeId = initialState.StateTypeId,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active
            };

            // 6. Map mapped CA fields via IX helper
            _dboMappingHelper.MapResolvedFieldsToDbo(investigation, resolvedFields);

            // Field mapping has already run, so any property it assigned replaces the value set
            // above. The user lookup may return null, in which case name and photo stay null in
            // the history and audit entry.
            var auditUser = await new UsersRepo(_connectionString!)
                .GetUserDetailsAsync(createdByUserId, orgId)
                .ConfigureAwait(false);

            // The first role in the list represents the user in the transition history; with no
            // roles it is null.
            var auditRoleId = userRoles.Count > 0 ? userRoles.First() : (int?)null;

            // This single Create transition is serialized as one JSON object into the checks row
            // and also attached to the post-commit audit entry; TransitionedAt takes its own
            // timestamp, not utcNow.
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
            using var conn = new MySqlConnection(_connectionString);
            // Record, checks and associations all use this one connection and transaction so they
            // commit together; an exception before Commit leaves the transaction uncommitted when
            // the using declarations dispose it.
            await conn.OpenAsync();
            using var transaction = await conn.BeginTransactionAsync();

            // The repository is built from the connection string, but the inserts below run on the
            // passed connection and transaction.
            var repo = new InvestigationsRepo(_connectionString!);

            // Insert Investigation core record
            var investigationId = await repo.InsertInvestigationAsync(investigation, conn, transaction);
            // A non-positive id means the core insert produced no row, so the transaction is
            // rolled back explicitly and nothing else is written.
            if (investigationId <= 0)
            {
                transaction.Rollback();
                _logger.Error("Failed to insert investigation record.");
                return null;
            }

            // Insert Investigation Checks record
            var ccRepo = new CategoryConfigurationsRepo(_connectionString!);
            // The configuration is read without the open transaction; its Configuration, which is
            // null when no row is found, and the resolved fields produce the checks JSON.
            var categoryConfig = await ccRepo.GetCategoryConfigurationByIdAsync(orgId, context.ModuleId, categoryId.Value);
            var checksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);

            // Build initial-action Checks (filtered using CA actionConfiguration)
            JToken? checksNode = null;
            // If checksJson is not valid JSON the error is swallowed: Checks is stored as the raw
            // string, ActionChecks and ListPageChecks stay null, and associations receive a null
            // node.
            try { checksNode = JToken.Parse(checksJson); } catch { /* will store as-is */ }
            string? actionChecksJson = null;
            string? listPageChecksJson = null;
            if (checksNode != null)
            {
                // Action checks are stamped with the creator id, display name, initial state name
                // and the same utcNow used for the record.
                actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(
                    checksNode, createdByUserId, auditUser?.DisplayName, initialState.StateName, utcNow);
                listPageChecksJson = ChecksFormatHelper.BuildListPageChecksJson(checksNode);
            }

            var checks = new InvestigationChecksDbo
            {
                InvestigationId = investigationId,
                OrganisationId = orgId,
                Checks = checksJson,
                ActionChecks = actionChecksJson,
                ListPageChecks = listPageChecksJson,
                CreatedOn = utcNow,
                ModifiedOn = utcNow,
                CreatedBy = createdByUserId,
                ModifiedBy = createdByUserId,
                Status = RecordStatus.Active,
                TransitionHistory = JsonConvert.SerializeObject(auditTransitionHistory)
            };

            // The checks row is written before associations on the same transaction, and Commit is
            // reached only if both succeed.
            await repo.InsertInvestigationChecksAsync(checks, conn, transaction);

            // Associations are written inside the same transaction.
            await ModuleAssociationHelper.SyncAssociationsAsync(
                conn,
                transaction,
                orgId,
                _investigationModuleId,
                investigationId,
                categoryId,
                checksNode,
                createdByUserId).ConfigureAwait(false);

            // From here on the record exists; the audit and notification steps catch their own
            // exceptions, so they cannot turn a committed record into a null result.
            transaction.Commit();
            _logger.Information("Investigation {InvestigationId} created successfully (UID: {Uid})", investigationId, investigationUid);

            // 9. Audit log (AFTER commit, non-blocking)
            try
            {
                // Parse checksJson string into proper JToken so it's stored as raw JSON, not a quoted string
                JToken? checksToken = null;
                // A parse failure only leaves Checks null in the audit entry; the record and
                // checks row are already committed.
                try { checksToken = JToken.Parse(checksJson); }
                catch (Exception parseEx) { _logger.Warning(parseEx, "Failed to parse checksJson for audit log (Investigation {InvestigationId}). Audit Checks will be null.", investigationId); }

                var auditLogEntry = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = investigationId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogInvestigationDbo
                    {
                        Checks = checksToken
                    },
                    CreatedBy = createdByUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditTransitionHistory
                };

                // Written through its own repository call after commit; an exception is logged as
                // a warning below and creation still succeeds.
                await new AuditLogHistoryRepo(_connectionString ?? string.Empty)
                    .InsertAuditLogRecordAsync(auditLogEntry)
                    .ConfigureAwait(false);

                _logger.Information("Audit log inserted for Investigation {InvestigationId}", investigationId);
            }
            catch (Exception auditEx)
            {
                _logger.Warning(auditEx, "Audit log insertion failed for Investigation {InvestigationId} (non-blocking)", investigationId);
            }

            try
            {
                // The null-conditional Count yields null for a null list, so notifications are
                // sent only when the workflow state returned at least one.
                if (initialState.Notifications?.Count > 0)
                {
                    var notificationCommonContext = await _notificationContextHelper.LoadAsync(orgId).ConfigureAwait(false);
                    // incidentDescription and incidentDateTime start empty so the keys always
                    // exist, and the FIR lookup fills them when it finds data. viewLink joins the
                    // portal base URL with the edit route, so id 42 ends in
                    // /#/investigation-v2/edit/42.
                    var parameters = new Dictionary<string, string>
                    {
                        ["investigationId"] = investigationId.ToString(),
                        ["orgId"] = orgId.ToString(),
                        ["viewLink"] = $"{notificationCommonContext.PortalUrl("Portal:BaseUrl")}/#/investigation-v2/edit/{investigationId}",
                        ["emailFooter"] = notificationCommonContext.EmailFooter,
                        ["incidentDescription"] = string.Empty,
                        ["incidentDateTime"] = string.Empty
                    };
                    await AddIncidentNotificationContextAsync(parameters, orgId, context.ModuleId, investigationId, resolvedFields).ConfigureAwait(false);

                    // ActorContext is derived from the raw checks JSON, and the batch carries the
                    // workflow's notification list as returned.
                    await _notificationPublisher.PublishAsync(new InitialNotificationBatch
                    {
                        EntityType = "investigation",
                        EventType = "investigation.investigation_created",
                        OrgId = orgId,
                        ModuleId = context.ModuleId,
                        RecordId = investigationId,
                        CreatedByUserId = createdByUserId,
                        Parameters = parameters,
                        ActorContext = TargetActorContextHelper.FromChecks(checksJson),
                        Notifications = initialState.Notifications,
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception notificationEx)
            {
                // Logged as an error but not rethrown, so the committed id is still returned.
                _logger.Error(notificationEx, "Initial notifications failed for committed Investigation {InvestigationId}", investigationId);
            }

            return investigationId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating Investigation record");
            // Any exception not caught by an inner block ends here, including one thrown before
            // Commit, and yields null.
            return null;
        }
    }

    /// <summary>
    /// Fills the incident description and local incident time in parameters from the FIR linked to
    /// the investigation; any failure is logged as a warning and leaves the empty defaults or
    /// whatever was already set.
    /// </summary>
    private async Task AddIncidentNotificationContextAsync(
        Dictionary<string, string> parameters,
        int orgId,
        int moduleId,
        int investigationId,
        Dictionary<string, string> resolvedFields)
    {
        try
        {
            // The FIR module id is looked up by name on each call, unlike the investigation module
            // id cached at construction.
            var firModuleId = new OsmoguardRepo(_connectionString!).GetAcmModuleIdByModuleName("FIR");
            // A stored association between the investigation and a FIR is tried first.
            var firId = await new InvestigationsRepo(_connectionString!)
                .GetAssociatedFirIdAsync(orgId, investigationId, moduleId, firModuleId)
                .ConfigureAwait(false);
            // Fallback when no association is found: the trigger's source fields are used only if
            // source_module_id parses to the FIR module id and source_record_id parses to a
            // positive number, e.g. "12" and "88" with FIR module 12 give firId 88.
            if ((!firId.HasValue || firId.Value <= 0) &&
                resolvedFields.TryGetValue("source_module_id", out var sourceModuleIdText) &&
                resolvedFields.TryGetValue("source_record_id", out var sourceRecordIdText) &&
                int.TryParse(sourceModuleIdText, out var sourceModuleId) &&
                sourceModuleId == firModuleId &&
                int.TryParse(sourceRecordIdText, out var sourceFirId) &&
                sourceFirId > 0)
            {
                firId = sourceFirId;
            }
            if (!firId.HasValue || firId.Value <= 0)
            {
                // Without a FIR, both incident parameters keep their empty values.
                return;
            }

            var fir = await new FirRepo(_connectionString!).GetFirDetailsByIdAsync(orgId, firModuleId, firId.Value)
                .ConfigureAwait(false);
            if (fir == null)
            {
                return;
            }

            // ReadCheck is given several alternative check labels to look for in the FIR checks
            // string.
            parameters["incidentDescription"] = InitialNotificationCommonContext.ReadCheck(
                fir.ChecksString,
                "Fir Description",
                "Incident description",
                "Short Description of Incident",
                "Description of incident");

            // A missing or default timestamp leaves incidentDateTime empty while the description
            // is already set.
            if (!fir.FirTimestamp.HasValue || fir.FirTimestamp.Value == default)
            {
                return;
            }

            // Treated as UTC and converted to the organisation's zone when one is configured;
            // otherwise it is formatted unconverted.
            var localIncidentTime = fir.FirTimestamp.Value;
            try
            {
                var timezoneId = new OrganisationRepo(_connectionString!).GetTimeZoneByOrgId(orgId);
                if (!string.IsNullOrWhiteSpace(timezoneId))
                {
                    localIncidentTime = TimeZoneInfo.ConvertTimeFromUtc(
                        localIncidentTime,
                        TimeZoneInfo.FindSystemTimeZoneById(timezoneId));
                }
            }
            catch (Exception timezoneEx)
            {
                // On an unknown zone id or a failed conversion, the unconverted timestamp is still
                // formatted below.
                _logger.Warning(timezoneEx, "Could not apply organisation timezone to FIR {FirId}", firId);
            }

            // The format gives a two-digit day, abbreviated month name, four-digit year and a
            // 12-hour clock with an AM/PM marker.
            parameters["incidentDateTime"] = localIncidentTime.ToString("dd-MMM-yyyy hh:mm tt");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Investigation {InvestigationId} has no available FIR notification context", investigationId);
        }
    }
}

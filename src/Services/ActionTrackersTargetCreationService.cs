/*
 * Creates an Action Trackers record from a dictionary of resolved field values, for requests whose
 * target module id matches the Action Trackers module. CreateRecordAsync first builds a
 * TrackerDraft: it validates, starts the category workflow, generates the UID, maps the tracker
 * and resolves checks, and opens no transaction while doing so. It then inserts the tracker, its
 * checks, module associations and assignees inside one MySQL transaction. After the commit it
 * writes the audit log and sends the initial notifications. Each failure along the way is logged
 * and yields null instead of an id.
 */
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Services;

public class ActionTrackersTargetCreationService : ITargetRecordCreationService
{
    private const string ModuleName = "ActionTrackers";
    /// <summary>
    /// Keys looked up in the resolved field dictionary; site and category go through
    /// ReadResolvedId, priority through ReadPriority.
    /// </summary>
    private const string SiteIdKey = "db:site_id";
    private const string CategoryIdKey = "db:category_id";
    private const string PriorityKey = "db:priority";
    private const string EntityType = "action_trackers";
    /// <summary>
    /// Placeholders are the portal base URL, the organisation id and the new tracker id, for
    /// example base/Organisations/12/Action-Trackers/345.
    /// </summary>
    private const string LinkFormat = "{0}/Organisations/{1}/Action-Trackers/{2}";

    private readonly Serilog.ILogger _logger;
    private readonly string _connectionString;
    /// <summary>
    /// Looked up once per instance and used both by CanHandle and as the module id for association
    /// sync.
    /// </summary>
    private readonly int _actionTrackersModuleId;
    private readonly IValidationHelper _validationHelper;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    private readonly IInitialNotificationSender _notificationSender;

    public ActionTrackersTargetCreationService(
        Serilog.ILogger logger,
        IConfiguration configuration,
        IValidationHelper validationHelper,
        IWorkflowHelper workflowHelper,
        ICheckMappingHelper checkMappingHelper,
        IDboMappingHelper dboMappingHelper,
        IInitialNotificationSender notificationSender)
    {
        _logger = logger;
        // A missing connection string becomes empty, so later repository calls fail at use rather
        // than here.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        // This runs a synchronous database lookup inside the constructor, so creating the service
        // needs a reachable database.
        _actionTrackersModuleId = new TaltetorRepo(_connectionString)
            .GetAcmModuleIdByModuleName("Action Trackers");
        _validationHelper = validationHelper;
        _workflowHelper = workflowHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;
        _notificationSender = notificationSender;
    }

    public bool CanHandle(int targetModuleId) => targetModuleId == _actionTrackersModuleId;

    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        _logger.Information("Starting ActionTrackers record creation for OrgId={OrgId}", orgId);

        try
        {
            // A null draft means a validation, workflow or UID step already logged why it stopped,
            // so nothing is logged here.
            var draft = await PrepareDraftAsync(orgId, targetModuleTypeId, createdByUserId, resolvedFields)
                .ConfigureAwait(false);
            if (draft is null)
            {
                return null;
            }

            // PersistAsync returns null after rolling back on an expected failure and rethrows
            // anything unexpected, which lands in the catch below.
            var trackerId = await PersistAsync(draft, resolvedFields).ConfigureAwait(false);
            if (!trackerId.HasValue)
            {
                return null;
            }

            // The audit entry is written after the transaction has committed, so it is not part of
            // the rollback scope.
            await TargetCreationSteps.WriteCreateAuditLogAsync(
                _connectionString, _logger,
                new CreatedRecord
                {
                    ModuleName = ModuleName, ModuleId = draft.ModuleId,
                    OrgId = orgId, RecordId = trackerId.Value,
                    ChecksJson = draft.ChecksJson, Creation = draft.Creation
                }).ConfigureAwait(false);
            // Notification errors are caught inside SendNotificationsAsync, so they cannot change
            // the returned id.
            await SendNotificationsAsync(draft, trackerId.Value).ConfigureAwait(false);
            return trackerId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating ActionTrackers record");
            return null;
        }
    }

    // A mapped reference field may hold a single number or a JSON list with
    // one entry (["31"]); missing, empty and unparseable all mean "not given".
    private int? ReadResolvedId(Dictionary<string, string> resolvedFields, string key)
    {
        if (!resolvedFields.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Surrounding whitespace, brackets and quotes are stripped, so ["31"] becomes 31 and
        // parses to 31; a two-entry list such as ["31","32"] leaves 31","32, which fails to parse
        // and is logged below.
        if (int.TryParse(raw.Trim().Trim('[', ']', '"'), out var id))
        {
            return id;
        }

        _logger.Warning("ActionTrackers: mapped value '{Value}' for {Key} is not a single id", raw, key);
        return null;
    }

    private async Task<TrackerDraft?> PrepareDraftAsync(
        int orgId, int? targetModuleTypeId, int userId, Dictionary<string, string> resolvedFields)
    {
        // Site can stay unset when the source omits it; the category is the
        // target module type when given, else the mapped category field.
        var siteId = ReadResolvedId(resolvedFields, SiteIdKey);
        // A supplied target module type replaces the mapped category even when the mapped field
        // holds a value.
        var categoryId = targetModuleTypeId ?? ReadResolvedId(resolvedFields, CategoryIdKey);

        var validation = await _validationHelper.GetActionTrackersValidationContextAsync(
            orgId, siteId, categoryId, _connectionString).ConfigureAwait(false);
        // ShortCodes are required later to generate the UID, so a successful result without them
        // is also treated as a failure.
        if (!validation.IsSuccess || validation.ShortCodes is null)
        {
            _logger.Error("ActionTrackers validation failed: {Message}", validation.ErrorMessage);
            return null;
        }

        // The same role ids feed both the workflow start and the creation transition.
        var roleIds = TargetCreationSteps.GetUserRoleIds(_connectionString, userId, orgId);
        var initialState = await StartWorkflowAsync(orgId, validation.ModuleId, userId, roleIds, categoryId)
            .ConfigureAwait(false);
        if (initialState is null)
        {
            return null;
        }

        // The UID is generated only after the workflow has started; if it comes back empty, the
        // draft is dropped.
        var uid = await _validationHelper.GenerateActionTrackerUidAsync(
            orgId, validation.ShortCodes, _connectionString).ConfigureAwait(false);
        if (string.IsNullOrEmpty(uid))
        {
            _logger.Warning("ActionTrackers UID could not be generated for OrgId={OrgId}", orgId);
            return null;
        }

        var userDetails = await new UsersRepo(_connectionString)
            .GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);
        // An unset site or category is stored as 0 from here on, and checks and associations use
        // that 0.
        var draft = new TrackerDraft
        {
            OrgId = orgId,
            UserId = userId,
            SiteId = siteId ?? 0,
            CategoryId = categoryId ?? 0,
            ModuleId = validation.ModuleId,
            InitialState = initialState,
            UtcNow = DateTime.UtcNow
        };
        // The tracker must be built before the transition is filled, because the transition copies
        // the tracker's state, which may come from the mapped fields rather than the workflow.
        draft.Tracker = BuildTracker(draft, uid, resolvedFields);
        draft.Creation = TargetCreationSteps.BuildCreateTransition(initialState, userId, userDetails, roleIds, draft.UtcNow);
        draft.Creation.StateName = draft.Tracker.ActionTrackerState;
        draft.Creation.StateTypeId = draft.Tracker.ActionTrackerStateTypeId;

        // This runs last because it may write DueDate onto the tracker built above.
        await ResolveChecksAsync(draft, resolvedFields).ConfigureAwait(false);
        return draft;
    }

    private async Task<InitialWorkflowStateResult?> StartWorkflowAsync(
        int orgId, int moduleId, int userId, List<int> roleIds, int? categoryId)
    {
        // A missing category is passed to the workflow start as 0.
        var workflowState = await TargetCreationSteps.StartCategoryWorkflowAsync(
            _workflowHelper, orgId, moduleId, userId, roleIds, categoryId ?? 0).ConfigureAwait(false);
        if (workflowState.IsSuccess)
        {
            return workflowState;
        }

        _logger.Error("ActionTrackers workflow could not start: {Message}", workflowState.Message);
        return null;
    }

    private ActionTrackersDbo BuildTracker(
        TrackerDraft draft, string uid, Dictionary<string, string> resolvedFields)
    {
        // All timestamps share draft.UtcNow, so the tracker, checks and assignee rows carry
        // identical times.
        var tracker = new ActionTrackersDbo
        {
            ActionTrackerTimestamp = draft.UtcNow,
            CreatedOn = draft.UtcNow,
            ModifiedOn = draft.UtcNow,
            CreatedBy = draft.UserId,
            ModifiedBy = draft.UserId
        };

        // Mapping runs first so that the assignments below overwrite any mapped organisation,
        // site, category, UID or reporter.
        _dboMappingHelper.MapResolvedFieldsToDbo(tracker, resolvedFields);

        // Resolved orchestration fields always win over values mapped out of
        // the source.
        tracker.OrganisationId = draft.OrgId;
        tracker.SiteId = draft.SiteId;
        tracker.CategoryId = draft.CategoryId;
        tracker.Uid = uid;
        tracker.ReportedBy = draft.UserId;

        // The workflow's initial state name is used only when the mapping left the state blank; a
        // mapped state type id is kept in the same way.
        if (string.IsNullOrWhiteSpace(tracker.ActionTrackerState))
        {
            tracker.ActionTrackerState = draft.InitialState.StateName;
        }
        tracker.ActionTrackerStateTypeId ??= draft.InitialState.StateTypeId;
        // Status is forced to Incomplete whatever the mapping set.
        tracker.Status = RecordStatus.Incomplete;

        // A readable priority field wins over the mapped DBO value;
        // unreadable values keep the mapped one.
        tracker.Priority = ReadPriority(resolvedFields) ?? tracker.Priority;

        return tracker;
    }

    private static ActionTrackerPriority? ReadPriority(Dictionary<string, string> resolvedFields)
    {
        // Parsing ignores case; numeric text also parses, so a value such as "99" yields an
        // undefined enum value that IsDefined rejects. A missing or null value gives null, which
        // keeps the mapped priority.
        return resolvedFields.TryGetValue(PriorityKey, out var raw)
               && Enum.TryParse<ActionTrackerPriority>(raw?.Trim(), ignoreCase: true, out var priority)
               && Enum.IsDefined(typeof(ActionTrackerPriority), priority)
            ? priority
            : null;
    }

    private async Task ResolveChecksAsync(TrackerDraft draft, Dictionary<string, string> resolvedFields)
    {
        // A missing configuration passes null on to the check mapping helper.
        var config = await new CategoryConfigurationsRepo(_connectionString)
            .GetCategoryConfigurationByIdAsync(draft.OrgId, draft.ModuleId, draft.CategoryId)
            .ConfigureAwait(false);

        draft.ChecksJson = _checkMappingHelper.ResolveTargetChecksJson(config?.Configuration, resolvedFields);
        draft.ChecksToken = TargetCreationSteps.TryParseChecks(_logger, draft.ChecksJson, ModuleName);

        // When no checks token was parsed, user display names, check assignees and association
        // sync are all skipped.
        if (draft.ChecksToken is not null)
        {
            await ResolveUserChecksAsync(draft).ConfigureAwait(false);
        }

        // A due date from the mapped fields wins; one derived from the checks is used only when
        // none was mapped.
        if (draft.Tracker.DueDate is null && draft.ChecksToken is not null)
        {
            draft.Tracker.DueDate = TargetCreationSteps.DueDateFromChecks(
                _connectionString, draft.OrgId, draft.ChecksToken);
        }
    }

    private async Task ResolveUserChecksAsync(TrackerDraft draft)
    {
        var usersModuleId = new TaltetorRepo(_connectionString).GetAcmModuleIdByModuleName("Users");
        var checks = UserCheckHelper.Parse(draft.ChecksJson);
        var usersRepo = new UsersRepo(_connectionString);
        // The JSON is reserialized compactly and the token replaced only when display values were
        // changed, so the stored checks and the token stay in step.
        if (await UserCheckHelper.SetDisplayValuesAsync(
                checks, usersModuleId,
                async userId => (await usersRepo.GetUserDetailsAsync(
                    userId, draft.OrgId).ConfigureAwait(false))?.DisplayName).ConfigureAwait(false))
        {
            draft.ChecksJson = checks.ToString(Newtonsoft.Json.Formatting.None);
            draft.ChecksToken = checks;
        }

        // Assignee ids are read whether or not display values changed; they are merged with field
        // assignees in InsertAssigneesAsync.
        draft.CheckAssigneeIds = UserCheckHelper.ReadAssigneeIds(checks, usersModuleId);
    }

    private async Task<int?> PersistAsync(TrackerDraft draft, Dictionary<string, string> resolvedFields)
    {
        using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

        try
        {
            // The repository is given the connection string, but every insert below is passed this
            // connection and transaction.
            var repo = new ActionTrackersRepo(_connectionString);
            var insertedIds = await repo.InsertActionTrackersBulkAsync(
                [draft.Tracker], conn, transaction).ConfigureAwait(false);
            // Exactly one positive id is expected for the single tracker inserted; an empty list,
            // several ids or a non-positive id all roll back.
            if (insertedIds is not { Count: 1 } || insertedIds[0] <= 0)
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
                _logger.Error("Failed to insert ActionTrackers record.");
                return null;
            }

            var trackerId = insertedIds[0];

            // Check insertion returns nothing to test, so its failures surface only as exceptions
            // caught below.
            await InsertChecksAsync(repo, conn, transaction, draft, trackerId).ConfigureAwait(false);

            if (!await SyncAssociationsAsync(conn, transaction, draft, trackerId).ConfigureAwait(false))
            {
                await transaction.RollbackAsync().ConfigureAwait(false);
                _logger.Error("Failed to sync ActionTrackers module associations for TrackerId={TrackerId}", trackerId);
                return null;
            }

            await InsertAssigneesAsync(repo, conn, transaction, draft, trackerId, resolvedFields)
                .ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);

            _logger.Information("ActionTrackers {TrackerId} created successfully (UID: {Uid})",
                trackerId, draft.Tracker.Uid);
            return trackerId;
        }
        catch
        {
            // The rollback's own failure is logged rather than thrown, so the bare throw rethrows
            // the original exception with its stack.
            await TryRollbackAsync(transaction).ConfigureAwait(false);
            throw;
        }
    }

    private async Task TryRollbackAsync(MySqlTransaction transaction)
    {
        try
        {
            await transaction.RollbackAsync().ConfigureAwait(false);
        }
        catch (Exception rbEx)
        {
            _logger.Warning(rbEx, "ActionTrackers rollback failed");
        }
    }

    private static async Task InsertChecksAsync(
        ActionTrackersRepo repo, MySqlConnection conn, MySqlTransaction transaction,
        TrackerDraft draft, int trackerId)
    {
        // The token may be null here; the checks row is still inserted with the raw checks JSON.
        var (actionChecks, listPageChecks) = TargetCreationSteps.BuildInitialChecks(
            draft.ChecksToken, draft.Creation);

        var checksDbo = new ActionTrackerChecksDbo
        {
            ActionTrackerId = trackerId,
            OrganisationId = draft.OrgId,
            Checks = draft.ChecksJson,
            ActionChecks = actionChecks,
            ListPageChecks = listPageChecks,
            CreatedOn = draft.UtcNow,
            ModifiedOn = draft.UtcNow,
            CreatedBy = draft.UserId,
            ModifiedBy = draft.UserId,
            Status = RecordStatus.Incomplete
        };
        await repo.InsertChecksBulkAsync([checksDbo], conn, transaction).ConfigureAwait(false);
    }

    /// <returns>True when no checks were resolved or the sync succeeded.</returns>
    private async Task<bool> SyncAssociationsAsync(
        MySqlConnection conn, MySqlTransaction transaction, TrackerDraft draft, int trackerId)
    {
        // Short-circuits to true without touching the database when no checks token was parsed.
        return draft.ChecksToken is null
               || await ModuleAssociationHelper.SyncAssociationsAsync(
                   conn, transaction, draft.OrgId, _actionTrackersModuleId, trackerId,
                   draft.CategoryId, draft.ChecksToken, draft.UserId, false).ConfigureAwait(false);
    }

    private static async Task InsertAssigneesAsync(
        ActionTrackersRepo repo, MySqlConnection conn, MySqlTransaction transaction,
        TrackerDraft draft, int trackerId, Dictionary<string, string> resolvedFields)
    {
        // Union drops duplicate ids while keeping first-seen order: field assignees 5 and 7 with
        // check assignees 7 and 9 give rows for 5, 7 and 9. The list may be empty.
        var assignees = TargetCreationSteps.ReadAssignedUserIds(resolvedFields)
            .Union(draft.CheckAssigneeIds)
            .Select(assigneeId => new ActionTrackersAssigneesDbo
            {
                ActionTrackerId = trackerId,
                OrganisationId = draft.OrgId,
                AssignedTo = assigneeId,
                CreatedOn = draft.UtcNow,
                ModifiedOn = draft.UtcNow,
                CreatedBy = draft.UserId,
                ModifiedBy = draft.UserId,
                Status = RecordStatus.Incomplete
            }).ToList();
        await repo.InsertActionTrackerAssigneesAsync(assignees, conn, transaction)
            .ConfigureAwait(false);
    }

    private async Task SendNotificationsAsync(TrackerDraft draft, int trackerId)
    {
        // The pattern holds when Notifications is null or empty, so no sender call is made then.
        if (draft.InitialState.Notifications?.Count is not > 0)
        {
            return;
        }

        try
        {
            // The sender supplies the common context that the batch factory uses for the portal
            // URL and email footer.
            await _notificationSender.SendAsync(draft.OrgId, common => new InitialNotificationBatch
            {
                EntityType = EntityType,
                OrgId = draft.OrgId,
                ModuleId = draft.ModuleId,
                RecordId = trackerId,
                CreatedByUserId = draft.UserId,
                Parameters = BuildNotificationParameters(draft, trackerId, common),
                ActorContext = TargetActorContextHelper.FromChecks(draft.ChecksJson),
                Notifications = draft.InitialState.Notifications
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The record is already committed at this point, so the failure is only logged.
            _logger.Error(ex, "Initial notifications failed for committed ActionTrackers {TrackerId}", trackerId);
        }
    }

    private static Dictionary<string, string> BuildNotificationParameters(
        TrackerDraft draft, int trackerId, InitialNotificationCommonContext common)
    {
        var actionTrackerLink = string.Format(
            LinkFormat, common.PortalUrl("Portal:BaseUrl"), draft.OrgId, trackerId);
        return new Dictionary<string, string>
        {
            ["ActionTrackerId"] = trackerId.ToString(),
            ["OrgId"] = draft.OrgId.ToString(),
            ["ActionTrackerLink"] = actionTrackerLink,
            ["emailFooter"] = common.EmailFooter,
            ["UserName"] = draft.Creation.UserName ?? string.Empty
        };
    }

    /// <summary>Everything resolved before the transaction opens; no I/O in here.</summary>
    private sealed class TrackerDraft
    {
        /// <summary>
        /// The required members are set once in PrepareDraftAsync before any record is built.
        /// </summary>
        public required int OrgId { get; init; }
        public required int UserId { get; init; }
        /// <summary>
        /// 0 here stands for a site that was not given or not readable; CategoryId follows the same
        /// rule.
        /// </summary>
        public required int SiteId { get; init; }
        public required int CategoryId { get; init; }
        public required int ModuleId { get; init; }
        public required InitialWorkflowStateResult InitialState { get; init; }
        public required DateTime UtcNow { get; init; }
        /// <summary>
        /// Filled by BuildTracker, then possibly given a DueDate by ResolveChecksAsync.
        /// </summary>
        public ActionTrackersDbo Tracker { get; set; } = new();
        /// <summary>
        /// Null when the checks JSON could not be parsed; later steps test this to decide whether
        /// to work with checks at all.
        /// </summary>
        public JToken? ChecksToken { get; set; }
        /// <summary>
        /// Rewritten by ResolveUserChecksAsync when user display values are filled in.
        /// </summary>
        public string ChecksJson { get; set; } = string.Empty;
        /// <summary>
        /// Set only when a checks token exists; otherwise it stays empty and only field assignees
        /// are inserted.
        /// </summary>
        public List<int> CheckAssigneeIds { get; set; } = [];
        /// <summary>
        /// Replaced by BuildCreateTransition; its state fields are then overwritten from the
        /// tracker.
        /// </summary>
        public AuditLogTransitionHistoryDbo Creation { get; set; } = new();
    }
}

/*
 * Creates an Inspection V2 record for a trigger aimed at the module whose id is looked up by name
 * when the service is built, and CanHandle compares against that id. CreateRecordAsync runs a
 * fixed pipeline. PrepareDraftAsync validates the inputs, initializes workflow state and fills one
 * InspectionDraft. PersistAsync then writes the inspection, its checks row and associations in one
 * MySQL transaction. The audit log and notifications follow after commit. The draft is the only
 * state shared between steps, and each step reads fields an earlier one set, so the order matters.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services;

/// <summary>
/// Target-record creation service for the Inspection V2 module.
/// </summary>
public class InspectionV2TargetCreationService : ITargetRecordCreationService
{
    /// <summary>
    /// Keys read from the resolved field dictionary; the dimension key is the single entry passed
    /// as the role key values to workflow initialization.
    /// </summary>
    private const string SiteIdKey = "db:site_id";
    private const string CategoryIdKey = "db:category_id";
    private const string CategoryDimensionKey = "CategoryTypeId";
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly IWorkflowHelper _workflowHelper;
    private readonly IValidationHelper _validationHelper;
    private readonly ICheckMappingHelper _checkMappingHelper;
    private readonly IDboMappingHelper _dboMappingHelper;
    private readonly int _inspectionV2ModuleId;
    private readonly IInitialNotificationSender _notificationSender;

    public InspectionV2TargetCreationService(
        ILogger logger,
        IConfiguration configuration,
        IWorkflowHelper workflowHelper,
        IValidationHelper validationHelper,
        ICheckMappingHelper checkMappingHelper,
        IDboMappingHelper dboMappingHelper,
        IInitialNotificationSender notificationSender)
    {
        _logger = logger;
        // A missing connection string becomes an empty string rather than null, and every
        // repository and connection in this class uses this value.
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        _workflowHelper = workflowHelper;
        _validationHelper = validationHelper;
        _checkMappingHelper = checkMappingHelper;
        _dboMappingHelper = dboMappingHelper;
        _notificationSender = notificationSender;

        // The module id is fetched once here with a database call, so building the service touches
        // the database and CanHandle compares against this cached value.
        var osmoguardRepo = new OsmoguardRepo(_connectionString);
        _inspectionV2ModuleId = osmoguardRepo.GetAcmModuleIdByModuleName("Inspection V2");
    }

    public bool CanHandle(int targetModuleId) => targetModuleId == _inspectionV2ModuleId;

    public async Task<int?> CreateRecordAsync(
        int orgId,
        int targetModuleId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        _logger.Information("Starting InspectionV2 record creation for OrgId={OrgId}", orgId);
        // Any exception thrown by the steps below, including a bad integer in the resolved fields,
        // is logged and turned into a null result.
        try
        {
            var draft = await PrepareDraftAsync(orgId, targetModuleTypeId, createdByUserId, resolvedFields).ConfigureAwait(false);
            if (draft is null) return null;

            // A null id here means the insert failed and the transaction was rolled back, so
            // nothing after this runs.
            var inspectionId = await PersistAsync(draft).ConfigureAwait(false);
            if (inspectionId is null) return null;

            // These run only after commit, catch their own exceptions, and never change the
            // returned id.
            await WriteAuditLogAsync(draft, inspectionId.Value).ConfigureAwait(false);
            await SendNotificationsAsync(draft, inspectionId.Value).ConfigureAwait(false);

            return inspectionId;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error creating InspectionV2 record");
            return null;
        }
    }

    /// <summary>
    /// An absent key gives null, but a present non-numeric value makes int.Parse throw; for example
    /// "12" gives 12 while "abc" throws FormatException.
    /// </summary>
    private static int? ReadResolvedId(Dictionary<string, string> resolvedFields, string key) =>
        resolvedFields.TryGetValue(key, out var raw) ? int.Parse(raw) : null;

    /// <summary>
    /// Resolves the inputs and validation context, initializes workflow state, and builds the
    /// fully-prepared draft (Inspection, Transition, resolved checks, audit user). Returns null on
    /// any prerequisite or validation failure.
    /// </summary>
    private async Task<InspectionDraft?> PrepareDraftAsync(
        int orgId,
        int? targetModuleTypeId,
        int createdByUserId,
        Dictionary<string, string> resolvedFields)
    {
        var siteId = ReadResolvedId(resolvedFields, SiteIdKey);
        // An explicit module type id wins over the resolved field; with targetModuleTypeId 5 and
        // "db:category_id" = "7", the category is 5.
        var categoryId = targetModuleTypeId ?? ReadResolvedId(resolvedFields, CategoryIdKey);

        var validation = await _validationHelper.GetInspectionV2ValidationContextAsync(
            orgId, siteId, categoryId, _connectionString).ConfigureAwait(false);
        // A missing category aborts creation even when validation itself succeeds.
        if (!validation.IsSuccess || categoryId is null)
        {
            _logger.Error("InspectionV2 validation failed: {Message}", validation.ErrorMessage);
            return null;
        }
        var resolvedCategoryId = categoryId.Value;

        var usersRepo = new UsersRepo(_connectionString);
        // Roles with no AcmRoleId are dropped, and list order is kept because the first remaining
        // role becomes the transition's UserAcmRoleId.
        var userRoles = usersRepo.GetUserAcmRoleByUserIdOrgId(createdByUserId, orgId)
            .Where(r => r.AcmRoleId.HasValue).Select(r => r.AcmRoleId!.Value).ToList();

        var initialState = await InitializeStateAsync(orgId, createdByUserId, resolvedCategoryId, validation, userRoles)
            .ConfigureAwait(false);
        if (initialState is null) return null;

        // UtcNow is captured once so the inspection, checks row and transition entry all carry the
        // same timestamp.
        var draft = new InspectionDraft
        {
            OrgId = orgId,
            UserId = createdByUserId,
            CategoryId = resolvedCategoryId,
            SiteId = siteId,
            Validation = validation,
            InitialState = initialState,
            UserRoles = userRoles,
            UtcNow = DateTime.UtcNow
        };

        // Order matters: ResolveChecksAsync reads the DueDate that the mapping in
        // BuildInspectionAsync may set, and BuildChecksDbo later needs the Transition and
        // AuditUser set by LoadAuditUserAsync.
        await BuildInspectionAsync(draft, resolvedFields).ConfigureAwait(false);
        await ResolveChecksAsync(draft, resolvedFields).ConfigureAwait(false);
        await LoadAuditUserAsync(draft).ConfigureAwait(false);

        return draft;
    }

    /// <summary>Initializes the workflow state for the new record.</summary>
    private async Task<InitialWorkflowStateResult?> InitializeStateAsync(
        int orgId, int userId, int categoryId, InspectionV2ValidationContext validation, List<int> userRoles)
    {
        // The category id is passed as a one-element string list under the dimension key; category
        // 42 gives {"CategoryTypeId": ["42"]}.
        var rolesKeyValues = new Dictionary<string, List<string>> { { CategoryDimensionKey, [categoryId.ToString()] } };
        var stateResult = await _workflowHelper.InitializeWorkflowStateAsync(
            orgId, validation.ModuleId, userId, userRoles, rolesKeyValues).ConfigureAwait(false);
        if (stateResult.IsSuccess) return stateResult;

        _logger.Error("InspectionV2 workflow state initialization failed: {Message}", stateResult.Message);
        return null;
    }

    /// <summary>Builds the Inspection record from the resolved fields (validation-driven codes).</summary>
    private async Task BuildInspectionAsync(InspectionDraft draft, Dictionary<string, string> resolvedFields)
    {
        var shortCodes = new InspectionShortCodesDTO
        {
            OrganisationShortCode = draft.Validation.OrganisationShortCode,
            SiteShortCode = draft.Validation.SiteShortCode,
            InspectionTypeShortCode = draft.Validation.InspectionTypeShortCode
        };
        // The UID is generated from the organisation, site and inspection type short codes
        // returned by validation.
        var uid = await _validationHelper.GenerateInspectionV2UidAsync(draft.OrgId, shortCodes, _connectionString).ConfigureAwait(false);

        // A missing site id is stored as 0, and the initial workflow state supplies the state name
        // and type.
        draft.Inspection = new InspectionV2Dbo
        {
            OrganisationId = draft.OrgId,
            SiteId = draft.SiteId ?? 0,
            CategoryId = draft.CategoryId,
            Uid = uid,
            InspectionState = draft.InitialState.StateName,
            InspectionStateTypeId = draft.InitialState.StateTypeId,
            CreatedOn = draft.UtcNow,
            ModifiedOn = draft.UtcNow,
            CreatedBy = draft.UserId,
            ModifiedBy = draft.UserId,
            Status = RecordStatus.Active
        };
        // The mapping runs after the initializer, so any property it assigns replaces the value
        // set above.
        _dboMappingHelper.MapResolvedFieldsToDbo(draft.Inspection, resolvedFields);
    }

    /// <summary>Resolves the category configuration checks, parses them, and defaults Due Date when blank.</summary>
    private async Task ResolveChecksAsync(InspectionDraft draft, Dictionary<string, string> resolvedFields)
    {
        var configRepo = new CategoryConfigurationsRepo(_connectionString);
        // A missing configuration passes a null configuration to the check resolver rather than
        // stopping creation.
        var categoryConfig = await configRepo.GetCategoryConfigurationByIdAsync(draft.OrgId, draft.Validation.ModuleId, draft.CategoryId).ConfigureAwait(false);
        draft.ChecksJson = _checkMappingHelper.ResolveTargetChecksJson(categoryConfig?.Configuration, resolvedFields);
        // If the checks JSON does not parse, ChecksToken stays null, which later skips due date
        // defaulting, association sync and the derived action and list-page checks.
        draft.ChecksToken = ParseChecks(draft.ChecksJson, "creation");
        // The due date is derived from the checks only when the resolved fields left it unset and
        // the checks parsed.
        if (draft.Inspection.DueDate.HasValue || draft.ChecksToken is null) return;

        var organisationRepo = new OrganisationRepo(_connectionString);
        var organisationTimeZone = organisationRepo.GetTimeZoneByOrgId(draft.OrgId);
        // The date is read from the first matching expected due-date key in the checks and
        // converted using the organisation's time zone.
        draft.Inspection.DueDate = ChecksDateHelper.ExtractUtcDate(
            draft.ChecksToken, ConstantsDBO.ExpectedDueDateKeys, organisationTimeZone);
    }

    /// <summary>
    /// Returns null instead of throwing, including for an empty string; the purpose label only
    /// tells the creation and audit-log parses apart in the warning.
    /// </summary>
    private JToken? ParseChecks(string checksJson, string purpose)
    {
        try { return JToken.Parse(checksJson); }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to parse checksJson for {Purpose} (InspectionV2).", purpose);
            return null;
        }
    }

    /// <summary>Loads the user details and assembles the workflow transition-history entry for the audit log.</summary>
    private async Task LoadAuditUserAsync(InspectionDraft draft)
    {
        var usersRepo = new UsersRepo(_connectionString);
        draft.AuditUser = await usersRepo.GetUserDetailsAsync(draft.UserId, draft.OrgId).ConfigureAwait(false);
        // The entry records a "Create" trigger into the initial state with no workflow state id,
        // and the user name and photo stay null if no user details were found.
        draft.Transition = new AuditLogTransitionHistoryDbo
        {
            StateName = draft.InitialState.StateName,
            WorkflowStateId = null,
            StateTypeId = draft.InitialState.StateTypeId,
            Trigger = "Create",
            UserId = draft.UserId,
            UserName = draft.AuditUser?.DisplayName,
            UserAcmRoleId = draft.UserRoles.Count > 0 ? draft.UserRoles[0] : null,
            TransitionedAt = draft.UtcNow,
            CreatedByPicture = draft.AuditUser?.Photo
        };
    }

    private async Task<int?> PersistAsync(InspectionDraft draft)
    {
        // The connection and transaction are disposed when the method exits; an exception before
        // CommitAsync leaves the transaction uncommitted and reaches the catch in
        // CreateRecordAsync.
        await using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);
        var inspectionRepo = new InspectionV2Repo(conn);

        var inspectionId = await inspectionRepo.InsertInspectionV2Async(draft.Inspection, transaction).ConfigureAwait(false);
        // A non-positive id from the insert counts as failure.
        if (inspectionId <= 0)
        {
            await transaction.RollbackAsync().ConfigureAwait(false);
            _logger.Error("Failed to insert InspectionV2 record.");
            return null;
        }

        // The checks row is inserted even when the checks JSON did not parse, carrying the raw
        // JSON and null derived columns.
        await inspectionRepo.InsertInspectionV2ChecksAsync(BuildChecksDbo(draft, inspectionId), transaction).ConfigureAwait(false);
        // Association sync needs the parsed checks, so it runs only when parsing succeeded and
        // shares this transaction.
        if (draft.ChecksToken is not null)
        {
            await ModuleAssociationHelper.SyncAssociationsAsync(
                conn, transaction, draft.OrgId, _inspectionV2ModuleId, inspectionId,
                draft.CategoryId, draft.ChecksToken, draft.UserId).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
        _logger.Information("InspectionV2 {InspectionId} created successfully (UID: {Uid})",
            inspectionId, draft.Inspection.Uid);
        return inspectionId;
    }

    /// <summary>
    /// The raw checks JSON is always stored, while the action and list-page forms are built only
    /// from a parsed token; the transition history is a JSON array holding the single creation
    /// entry.
    /// </summary>
    private static InspectionV2ChecksDbo BuildChecksDbo(InspectionDraft draft, int inspectionId)
    {
        string? actionChecks = null;
        string? listPageChecks = null;
        if (draft.ChecksToken is not null)
        {
            actionChecks = ChecksFormatHelper.BuildInitialActionChecksJson(
                draft.ChecksToken, draft.UserId, draft.AuditUser?.DisplayName ?? string.Empty,
                draft.InitialState.StateName ?? string.Empty, draft.UtcNow);
            listPageChecks = ChecksFormatHelper.BuildListPageChecksJson(draft.ChecksToken);
        }

        return new InspectionV2ChecksDbo
        {
            InspectionId = inspectionId,
            OrganisationId = draft.OrgId,
            Checks = draft.ChecksJson,
            ActionChecks = actionChecks,
            ListPageChecks = listPageChecks,
            CreatedOn = draft.UtcNow,
            ModifiedOn = draft.UtcNow,
            CreatedBy = draft.UserId,
            ModifiedBy = draft.UserId,
            Status = RecordStatus.Active,
            TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { draft.Transition })
        };
    }

    /// <summary>
    /// Runs on its own connection after commit, so a failure here is logged as a warning and leaves
    /// the inspection in place.
    /// </summary>
    private async Task WriteAuditLogAsync(InspectionDraft draft, int inspectionId)
    {
        try
        {
            // The checks are parsed again from the stored JSON, and CreatedOn takes a fresh
            // timestamp rather than the draft's.
            var auditLogDbo = new AuditLogRecordsDbo
            {
                ModuleId = draft.Validation.ModuleId,
                EntityId = inspectionId,
                OrganisationId = draft.OrgId,
                OldValue = null,
                NewValue = new AuditLogInspectionV2Dbo { Checks = ParseChecks(draft.ChecksJson, "audit log") },
                CreatedBy = draft.UserId,
                CreatedByName = draft.AuditUser?.DisplayName,
                CreatedOn = DateTime.UtcNow,
                TransitionHistoryData = draft.Transition
            };
            var historyRepo = new AuditLogHistoryRepo(_connectionString);
            await historyRepo.InsertAuditLogRecordAsync(auditLogDbo).ConfigureAwait(false);
        }
        catch (Exception auditEx)
        {
            _logger.Warning(auditEx, "Audit log insertion failed for InspectionV2 {InspectionId} (non-blocking)", inspectionId);
        }
    }

    private async Task SendNotificationsAsync(InspectionDraft draft, int inspectionId)
    {
        try
        {
            // A null or empty notification list from the initial state means nothing is sent.
            var hasInitialNotifications = draft.InitialState.Notifications is { Count: > 0 };
            if (!hasInitialNotifications) return;

            // The batch is built in a callback so it can use the common context, such as portal
            // URL and email footer, that the sender supplies.
            await _notificationSender.SendAsync(draft.OrgId,
                common => BuildNotificationBatch(draft, inspectionId, common)).ConfigureAwait(false);
        }
        catch (Exception notifEx)
        {
            // The inspection is already committed, so a notification failure is only logged and
            // the created id is still returned.
            _logger.Error(notifEx, "Initial notifications failed for committed InspectionV2 {InspectionId}", inspectionId);
        }
    }

    private static InitialNotificationBatch BuildNotificationBatch(
        InspectionDraft draft, int inspectionId, InitialNotificationCommonContext common)
    {
        var inspectionLink = $"{common.PortalUrl("Portal:BaseUrl")}/#/inspection-v2/edit-inspection-v2/{inspectionId}";
        // Notifications is asserted non-null because this builder is reached only after
        // SendNotificationsAsync saw at least one notification; the actor context comes from the
        // raw checks JSON.
        return new InitialNotificationBatch
        {
            EntityType = "inspection_v2",
            OrgId = draft.OrgId,
            ModuleId = draft.Validation.ModuleId,
            RecordId = inspectionId,
            CreatedByUserId = draft.UserId,
            Parameters = new Dictionary<string, string>
            {
                ["inspectionId"] = inspectionId.ToString(),
                ["orgId"] = draft.OrgId.ToString(),
                ["inspectionLink"] = inspectionLink,
                ["emailFooter"] = common.EmailFooter,
                ["userName"] = draft.AuditUser?.DisplayName ?? string.Empty
            },
            ActorContext = TargetActorContextHelper.FromChecks(draft.ChecksJson),
            Notifications = draft.InitialState.Notifications!
        };
    }

    /// <summary>
    /// Mutable scratch space for one creation run, passed as a single context object to each step.
    /// </summary>
    private sealed class InspectionDraft
    {
        public required int OrgId { get; init; }
        public required int UserId { get; init; }
        public required int CategoryId { get; init; }
        public int? SiteId { get; init; }
        public required InspectionV2ValidationContext Validation { get; init; }
        public required InitialWorkflowStateResult InitialState { get; init; }
        public required List<int> UserRoles { get; init; }
        public required DateTime UtcNow { get; init; }
        /// <summary>
        /// The required init members are set once in PrepareDraftAsync, while these settable
        /// members start as defaults and are filled in turn by the build, check resolution and
        /// audit-user steps.
        /// </summary>
        public InspectionV2Dbo Inspection { get; set; } = new();
        public string ChecksJson { get; set; } = string.Empty;
        public JToken? ChecksToken { get; set; }
        public UserOrganisationDBO? AuditUser { get; set; }
        public AuditLogTransitionHistoryDbo Transition { get; set; } = new();
    }
}

/*
 * Turns one module trigger event into per-config work: it loads the active configs that match the
 * event's organisation, source module, event and module type, then handles each in turn.
 * Status-update configs go to a dedicated executor. Every other config passes a duplicate check
 * and condition evaluation, has its field mappings resolved and enriched with source values, and
 * is given to the first creation service that accepts its target module. After creation the router
 * may write the new ID into the source record's checks JSON and link the two records, then inserts
 * an execution log row and posts a callback.
 */
using System.Linq;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Exceptions;
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;
using TELMEVO.ModuleTriggerEngine.Routing.Interfaces;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Routing;

/// <summary>
/// Routes incoming MODULE_TRIGGER_EVENTS messages to the appropriate trigger config executions.
/// This is the core business logic layer of the Trigger Engine.
/// </summary>
public class TriggerRouter : ITriggerRouter
{
    private readonly ILogger _logger;
    private readonly ITriggerConfigRepository _configRepo;
    private readonly ITriggerExecutionLogRepository _logRepo;
    private readonly ITriggerEvaluationService _evaluationService;
    /// <summary>
    /// Checked in registration order; the first service whose CanHandle accepts the target module
    /// is used, and later matches are ignored.
    /// </summary>
    private readonly IEnumerable<ITargetRecordCreationService> _creationServices;
    private readonly ITriggerCallbackService _callbackService;
    private readonly IStatusUpdateActionExecutor _statusUpdateExecutor;
    /// <summary>
    /// Used to open short-lived MySQL connections for linking and back-fill, and for the Action
    /// Trackers module lookup.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null until the first GetActionTrackersModuleId call; after that, the looked-up ID is reused
    /// for the life of this router instance.
    /// </summary>
    private int? _actionTrackersModuleId;

    public TriggerRouter(
        ILogger logger,
        IConfiguration configuration,
        ITriggerConfigRepository configRepo,
        ITriggerExecutionLogRepository logRepo,
        ITriggerEvaluationService evaluationService,
        IEnumerable<ITargetRecordCreationService> creationServices,
        ITriggerCallbackService callbackService,
        IStatusUpdateActionExecutor statusUpdateExecutor)
    {
        _logger = logger;
        _configRepo = configRepo;
        _logRepo = logRepo;
        _evaluationService = evaluationService;
        _creationServices = creationServices;
        _callbackService = callbackService;
        _statusUpdateExecutor = statusUpdateExecutor;
        _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
    }

    /// <summary>
    /// Configs run one after another in the order the repository returns them. Failures in
    /// non-status-update configs are caught inside ProcessSingleConfigAsync, so they do not stop
    /// later configs.
    /// </summary>
    public async Task ExecuteAsync(string messageId, ModuleTriggerEventDto triggerEvent)
    {
        _logger.Information(
            "Processing trigger event for message ID {MessageId}: " +
            "OrgId={OrgId}, SourceModuleId={SourceModuleId}, SourceRecordId={SourceRecordId}, Event={Event}",
            messageId, triggerEvent.OrgId, triggerEvent.SourceModuleId,
            triggerEvent.SourceRecordId, triggerEvent.TriggerEvent);

        // Step 1 — Load active configs for this org + source module + event
        var configs = await _configRepo.GetActiveConfigsAsync(
            triggerEvent.OrgId,
            triggerEvent.SourceModuleId,
            triggerEvent.TriggerEvent,
            triggerEvent.SourceModuleTypeId)
            .ConfigureAwait(false);

        // With no matching configs, nothing is logged to the execution log and no callback is
        // sent.
        if (configs.Count == 0)
        {
            _logger.Information(
                "No active trigger configs found for message ID {MessageId}. Skipping.",
                messageId);
            return;
        }

        _logger.Information(
            "Found {Count} active trigger config(s) for message ID {MessageId}",
            configs.Count, messageId);

        // Step 2 — Process each config independently
        foreach (var config in configs)
        {
            // Awaited one at a time, so a config's target record exists before the next config
            // starts.
            await ProcessSingleConfigAsync(messageId, config, triggerEvent)
                .ConfigureAwait(false);
        }

        _logger.Information(
            "Completed processing trigger event for message ID {MessageId}",
            messageId);
    }

    /// <summary>
    /// Runs the full pipeline for one config and records its outcome. It ends at the first exit
    /// point reached: status-update hand-off, duplicate, unmet conditions, or completion. Apart
    /// from the status-update hand-off, every outcome except a duplicate produces an execution log
    /// row and, when a callback URL is present, a callback.
    /// </summary>
    private async Task ProcessSingleConfigAsync(
        string messageId,
        TriggerConfigEntity config,
        ModuleTriggerEventDto triggerEvent)
    {
        _logger.Information(
            "Processing Config {ConfigId} for message ID {MessageId}",
            config.Id, messageId);

        // Route to specialized executor for status update actions
        if (string.Equals(config.ActionType, "update_status", StringComparison.OrdinalIgnoreCase))
        {
            // This hand-off sits outside the try block. Exceptions from the status-update executor
            // therefore reach ExecuteAsync, and the duplicate check, logging and callbacks below
            // do not apply to these configs.
            await _statusUpdateExecutor.ExecuteAsync(messageId, config, triggerEvent).ConfigureAwait(false);
            return;
        }

        // Stays 0 unless a log insert in this method succeeds. It is sent in callbacks so the
        // receiver can refer to the log row.
        int executionLogId = 0;
        try
        {
            // Step 3 — Duplicate execution prevention
            // Check if this source record has already been processed by this config.
            // We match on (TriggerConfigId + SourceRecordId + TriggerEvent + TargetModuleId) to allow
            // different source records to be processed by the same config.
            var alreadyExecuted = await _logRepo.AlreadyExecutedAsync(
                config.Id, triggerEvent.SourceRecordId, triggerEvent.TriggerEvent, config.TargetModuleId)
                .ConfigureAwait(false);

            // A duplicate returns quietly: no new log row and no callback.
            if (alreadyExecuted)
            {
                _logger.Information(
                    "Config {ConfigId}: already executed for SourceRecordId={SourceRecordId}. Skipping.",
                    config.Id, triggerEvent.SourceRecordId);
                return; // skipped execution — not an error
            }

            // Step 4 — Condition evaluation
            bool conditionsMet = _evaluationService.EvaluateConditions(config, triggerEvent);

            // Unmet conditions still write a log row, marked "skipped" with no target record, and
            // still fire the callback so the source module learns the outcome.
            if (!conditionsMet)
            {
                // Log as skipped
                executionLogId = await _logRepo.InsertAsync(new TriggerExecutionLogEntity
                {
                    TriggerConfigId = config.Id,
                    OrganisationId = triggerEvent.OrgId,
                    SourceModuleId = triggerEvent.SourceModuleId,
                    SourceRecordId = triggerEvent.SourceRecordId,
                    TriggerEvent = triggerEvent.TriggerEvent,
                    TargetModuleId = config.TargetModuleId,
                    TargetRecordId = null,
                    ExecutionStatus = "skipped",
                    FailureReason = "Conditions not met",
                    ExecutedOn = DateTime.UtcNow,
                    ExecutedBy = triggerEvent.CurrentUserId
                }).ConfigureAwait(false);

                await FireCallbackAsync(triggerEvent, config.Id, executionLogId,
                    null, "skipped", "Conditions not met").ConfigureAwait(false);

                _logger.Information(
                    "Config {ConfigId}: conditions not met. Logged as skipped.", config.Id);
                return;
            }

            // Step 5 — Resolve dynamic field values
            var fieldMappings = await _configRepo.GetFieldMappingsAsync(config.Id)
                .ConfigureAwait(false);
            // The keys set below are written after mapping resolution. Those with plain assignment
            // replace any mapped value under the same key.
            var resolvedFields = _evaluationService.ResolveFieldMappings(fieldMappings, triggerEvent);

            // Inject source module/record IDs so TargetRecordCreationService can write
            // source_module_id and source_record_id onto the new PREPARED record.
            resolvedFields["source_module_id"] = triggerEvent.SourceModuleId.ToString();
            // IDs are stored as strings because every resolved field value is a string, e.g.
            // source record 42 becomes "42".
            resolvedFields["source_record_id"] = triggerEvent.SourceRecordId.ToString();

            // Inject source record name so it can be used in {{source_record_name}} text fields
            var sourceRecordName = triggerEvent.SourceDbColumns?
                .FirstOrDefault(x => string.Equals(x.Key, "uid", StringComparison.OrdinalIgnoreCase)).Value;
            // The source record's "uid" column, matched case-insensitively, serves as its name.
            // When no such column exists, FirstOrDefault yields a default pair whose Value is
            // null. A null or whitespace-only value adds no key.
            if (!string.IsNullOrWhiteSpace(sourceRecordName))
            {
                resolvedFields["source_record_name"] = sourceRecordName;
            }

            // Inject source record site_id (DB legacy value) so target dropdown fields
            // configured with useFromSource:"site_id" can pre-fill their configured value.
            if (!resolvedFields.ContainsKey("db:site_id")
                && triggerEvent.SourceDbColumns != null
                && triggerEvent.SourceDbColumns.TryGetValue("site_id", out var sourceSiteId))
            {
                // Applied only when the mappings did not already produce "db:site_id", so an
                // explicit mapping wins over the source column.
                resolvedFields["db:site_id"] = sourceSiteId;
            }

            _logger.Information(
                "Config {ConfigId}: conditions met. Proceeding with target record creation for TargetModuleId={TargetModuleId}",
                config.Id, config.TargetModuleId);

            // Step 6 — Invoke target record creation service
            var creationService = _creationServices.FirstOrDefault(
                s => s.CanHandle(config.TargetModuleId));

            // Thrown inside the try, so it ends in the PermanentTriggerException handler, which
            // records a failed row and callback instead of propagating.
            if (creationService == null)
            {
                throw new PermanentTriggerException(
                    $"No target record creation service registered for " +
                    $"target module ID {config.TargetModuleId}");
            }

            // A null result means creation did not produce a record without throwing. It skips
            // back-fill and linking, and Step 7 records it as "failed".
            int? targetRecordId = await creationService.CreateRecordAsync(
                triggerEvent.OrgId,
                config.TargetModuleId,
                config.TargetModuleTypeId,
                triggerEvent.CurrentUserId,
                resolvedFields).ConfigureAwait(false);

            // Step 6b — Reverse checks back-fill
            // If the creation succeeded and the config has reverse back-fill enabled,
            // write the created target record ID into the chosen check field of the
            // source record's checks JSON. Non-blocking: failures are logged but do
            // not affect the overall trigger execution.
            bool backFilled = false;
            // All three conditions are needed: reverse association enabled, a created record, and
            // a non-empty check ID. Enabled without the other two falls through to the debug log
            // below.
            if (config.EnableReverseAssociation && targetRecordId.HasValue && !string.IsNullOrEmpty(config.ReverseCheckId))
            {
                _logger.Information(
                    "Triggering Reverse BackFill for Config {ConfigId}: SourceRecordId={SourceId} -> TargetRecordId={TargetId} (Check: {CheckId})",
                    config.Id,
                    triggerEvent.SourceRecordId,
                    targetRecordId.Value,
                    config.ReverseCheckId);
                
                // The returned flag decides whether LinkTargetToSourceAsync passes the reverse
                // section and check as linking context.
                backFilled = await BackFillSourceChecksAsync(
                    triggerEvent.OrgId,
                    triggerEvent.SourceModuleId,
                    triggerEvent.SourceRecordId,
                    config.ReverseSectionId,
                    config.ReverseCheckId,
                    targetRecordId.Value,
                    triggerEvent.CurrentUserId).ConfigureAwait(false);
            }
            else if (config.EnableReverseAssociation)
            {
                _logger.Debug(
                    "Reverse BackFill enabled for Config {ConfigId} but skipped: TargetId.HasValue={HasValue}, CheckId='{CheckId}'",
                    config.Id,
                    targetRecordId.HasValue,
                    config.ReverseCheckId);
            }

            // Step 6c — Link the created target record back to the source record
            // so the target record shows up in the source record's associations. Non-blocking.
            if (targetRecordId.HasValue)
            {
                // Runs before the success row is written. Its own errors are logged as warnings
                // and do not change the recorded status.
                await LinkTargetToSourceAsync(config, triggerEvent, targetRecordId.Value, backFilled).ConfigureAwait(false);
            }
            // Step 7 — Log success
            executionLogId = await _logRepo.InsertAsync(new TriggerExecutionLogEntity
            {
                TriggerConfigId = config.Id,
                OrganisationId = triggerEvent.OrgId,
                SourceModuleId = triggerEvent.SourceModuleId,
                SourceRecordId = triggerEvent.SourceRecordId,
                TriggerEvent = triggerEvent.TriggerEvent,
                TargetModuleId = config.TargetModuleId,
                TargetRecordId = targetRecordId,
                ExecutionStatus = targetRecordId.HasValue ? "success" : "failed",
                FailureReason = targetRecordId.HasValue
                    ? null : "Target creation service returned null",
                ExecutedOn = DateTime.UtcNow,
                ExecutedBy = triggerEvent.CurrentUserId
            }).ConfigureAwait(false);

            // Step 8 — Notify the source module of the execution outcome.
            await FireCallbackAsync(triggerEvent, config.Id, executionLogId,
                targetRecordId,
                targetRecordId.HasValue ? "success" : "failed",
                targetRecordId.HasValue ? null : "Target creation service returned null")
                .ConfigureAwait(false);

            // The logged status is derived the same way as the log row and callback, so all three
            // agree.
            _logger.Information(
                "Config {ConfigId}: execution completed. TargetRecordId={TargetRecordId}, Status={Status}",
                config.Id, targetRecordId,
                targetRecordId.HasValue ? "success" : "failed");
        }
        catch (PermanentTriggerException ex)
        {
            // Both handlers take the same recovery path, a failed log row plus callback with the
            // exception message. Only the log text differs.
            _logger.Error(ex,
                "Permanent error processing config {ConfigId} for message ID {MessageId}",
                config.Id, messageId);

            await LogFailedExecutionAsync(config, triggerEvent, ex.Message)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches anything else, including failures of the log insert or callback in the main
            // path, so this config's errors do not escape to ExecuteAsync.
            _logger.Error(ex,
                "Unexpected error processing config {ConfigId} for message ID {MessageId}",
                config.Id, messageId);

            await LogFailedExecutionAsync(config, triggerEvent, ex.Message)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides whether the new target record should be associated back to its
    /// source record. True when the target is the Action Trackers module, and for any
    /// config with reverse association enabled.
    /// </summary>
    private bool ShouldLinkToSource(TriggerConfigEntity config)
        => config.EnableReverseAssociation
           || config.TargetModuleId == GetActionTrackersModuleId();

    /// <summary>
    /// Resolves the module ID on first use with a synchronous lookup by the fixed name "Action
    /// Trackers", then serves the cached value.
    /// </summary>
    private int GetActionTrackersModuleId()
    {
        if (!_actionTrackersModuleId.HasValue)
        {
            var repo = new TaltetorRepo(_connectionString);
            _actionTrackersModuleId = repo.GetAcmModuleIdByModuleName("Action Trackers");
        }

        return _actionTrackersModuleId.Value;
    }

    /// <summary>
    /// Links the newly created target record to its source record. When a back-fill
    /// was applied, the backfill section/check are used as the linking context. Non-blocking.
    /// </summary>
    private async Task LinkTargetToSourceAsync(
        TriggerConfigEntity config,
        ModuleTriggerEventDto triggerEvent,
        int targetRecordId,
        bool backFilled)
    {
        // Every failure, including the module-ID lookup inside ShouldLinkToSource, is caught below
        // and logged as a warning, so linking never fails the config.
        try
        {
            // Returns before opening a connection when the target is not Action Trackers and
            // reverse association is off.
            if (!ShouldLinkToSource(config))
            {
                return;
            }

            using var conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // The section and check ID are only filled when back-fill succeeded. Otherwise both
            // are null and the link carries no field context.
            var request = new Helpers.SourceLinkRequest
            {
                OrgId = triggerEvent.OrgId,
                SourceModuleId = triggerEvent.SourceModuleId,
                SourceRecordId = triggerEvent.SourceRecordId,
                // Trigger event carries the category directly, so no DB lookup needed.
                SourceCategoryId = triggerEvent.SourceModuleTypeId,
                TargetModuleId = config.TargetModuleId,
                TargetRecordId = targetRecordId,
                FieldSectionId = backFilled ? config.ReverseSectionId : null,
                FieldCheckId = backFilled ? config.ReverseCheckId : null,
                UserId = triggerEvent.CurrentUserId
            };

            var linked = await Helpers.SourceLinkHelper.LinkAsync(conn, request)
                .ConfigureAwait(false);

            // A false result is reported as a missing association config between the two modules,
            // logged as a warning rather than an error.
            if (linked)
            {
                _logger.Information(
                    "Config {ConfigId}: linked target record {TargetRecordId} to source record {SourceRecordId}",
                    config.Id, targetRecordId, triggerEvent.SourceRecordId);
            }
            else
            {
                _logger.Warning(
                    "Config {ConfigId}: no association config from module {SourceModuleId} to module {TargetModuleId}, so target record {TargetRecordId} was not linked to its source",
                    config.Id, triggerEvent.SourceModuleId, config.TargetModuleId, targetRecordId);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex,
                "Config {ConfigId}: linking target record {TargetRecordId} to source record {SourceRecordId} failed",
                config.Id, targetRecordId, triggerEvent.SourceRecordId);
        }
    }

    /// <summary>
    /// Writes the created target record ID into the chosen check field of the
    /// source record's checks JSON. Returns true when the source JSON was updated.
    /// </summary>
    private async Task<bool> BackFillSourceChecksAsync(
        int orgId,
        int sourceModuleId,
        int sourceRecordId,
        int? reverseSectionId,
        string reverseCheckId,
        int targetRecordId,
        int modifiedBy)
    {
        // Chains three lookups on one connection: the checks table config, the source record's
        // JSON, then the helper that injects the ID. Any missing piece returns false without
        // writing. Only a completed update returns true.
        try
        {
            using var conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            var checksConfig = await GetSourceChecksTableAsync(sourceModuleId, conn)
                .ConfigureAwait(false);

            if (checksConfig == null)
            {
                return false;
            }

            var sourceJson = await GetSourceChecksJsonAsync(checksConfig, orgId, sourceRecordId, conn)
                .ConfigureAwait(false);

            if (sourceJson == null)
            {
                return false;
            }

            // The helper returns null when the check cannot be found in the JSON, handled below.
            // Otherwise it returns the full updated JSON string to store.
            var updatedJson = ReverseChecksBackFillHelper.InjectTargetRecordId(
                sourceJson,
                reverseSectionId,
                reverseCheckId,
                targetRecordId);

            if (updatedJson == null)
            {
                _logger.Warning(
                    "BackFill skipped: check '{ReverseCheckId}' not found in source record {SourceRecordId} JSON",
                    reverseCheckId, sourceRecordId);
                return false;
            }

            // Overwrites the source record's whole checks JSON with the updated text and records
            // modifiedBy, the trigger's current user.
            await ModuleRecordAssociationsRepo.UpdateSourceChecksJsonAsync(
                checksConfig.ChecksTable,
                checksConfig.ChecksIdColumn,
                checksConfig.ChecksJsonColumn,
                sourceRecordId,
                orgId,
                updatedJson,
                modifiedBy,
                conn).ConfigureAwait(false);

            _logger.Information(
                "BackFill success: injected targetRecordId={TargetRecordId} into check '{ReverseCheckId}' of source record {SourceRecordId}",
                targetRecordId, reverseCheckId, sourceRecordId);

            return true;
        }
        catch (Exception ex)
        {
            // Back-fill is best-effort and must not fail the trigger execution.
            _logger.Warning(ex,
                "BackFill failed (non-blocking) for source record {SourceRecordId}, check '{ReverseCheckId}'",
                sourceRecordId, reverseCheckId);
            // Returning false here makes LinkTargetToSourceAsync link without section/check
            // context.
            return false;
        }
    }

    /// <summary>
    /// Returns the checks table config only when the table, ID column and JSON column names are all
    /// non-empty. Any gap is logged and treated as "no checks table".
    /// </summary>
    private async Task<IncidentReporter.DAL.Models.ModuleTableConfigDbo?> GetSourceChecksTableAsync(
        int sourceModuleId,
        MySql.Data.MySqlClient.MySqlConnection conn)
    {
        var checksConfig = await ModuleRecordAssociationsRepo
            .GetChecksTableConfigByModuleAsync(sourceModuleId, conn)
            .ConfigureAwait(false);

        if (checksConfig == null
            || string.IsNullOrEmpty(checksConfig.ChecksTable)
            || string.IsNullOrEmpty(checksConfig.ChecksIdColumn)
            || string.IsNullOrEmpty(checksConfig.ChecksJsonColumn))
        {
            _logger.Warning(
                "BackFill skipped: no checks table configured for source module {SourceModuleId}",
                sourceModuleId);
            return null;
        }

        return checksConfig;
    }

    /// <summary>
    /// Empty or whitespace-only JSON counts as missing, so back-fill stops before the helper tries
    /// to parse it.
    /// </summary>
    private async Task<string?> GetSourceChecksJsonAsync(
        IncidentReporter.DAL.Models.ModuleTableConfigDbo checksConfig,
        int orgId,
        int sourceRecordId,
        MySql.Data.MySqlClient.MySqlConnection conn)
    {
        var sourceJson = await ModuleRecordAssociationsRepo.GetSourceChecksJsonAsync(
            checksConfig.ChecksTable,
            checksConfig.ChecksIdColumn,
            checksConfig.ChecksJsonColumn,
            sourceRecordId,
            orgId,
            conn).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(sourceJson))
        {
            _logger.Warning(
                "BackFill skipped: no checks JSON found for source record {SourceRecordId}",
                sourceRecordId);
            return null;
        }

        return sourceJson;
    }

    /// <summary>
    /// Records a failed execution and notifies the source module. Errors from either step are
    /// caught and logged as Fatal, so this method never throws from inside the caller's catch
    /// blocks.
    /// </summary>
    private async Task LogFailedExecutionAsync(
        TriggerConfigEntity config,
        ModuleTriggerEventDto triggerEvent,
        string reason)
    {
        try
        {
            // Caps the stored reason at 500 characters, e.g. a 620-character message keeps its
            // first 500. A null reason stays null because the null-conditional comparison is
            // false.
            var finalReason = reason?.Length > 500 ? reason[..500] : reason;
            var executionLogId = await _logRepo.InsertAsync(new TriggerExecutionLogEntity
            {
                TriggerConfigId = config.Id,
                OrganisationId = triggerEvent.OrgId,
                SourceModuleId = triggerEvent.SourceModuleId,
                SourceRecordId = triggerEvent.SourceRecordId,
                TriggerEvent = triggerEvent.TriggerEvent,
                TargetModuleId = config.TargetModuleId,
                TargetRecordId = null,
                ExecutionStatus = "failed",
                FailureReason = finalReason,
                ExecutedOn = DateTime.UtcNow,
                ExecutedBy = triggerEvent.CurrentUserId
            }).ConfigureAwait(false);

            // The same truncated reason goes to both the log row and the callback.
            await FireCallbackAsync(triggerEvent, config.Id, executionLogId,
                null, "failed", finalReason).ConfigureAwait(false);
        }
        catch (Exception logEx)
        {
            _logger.Fatal(logEx,
                "Failed to log execution failure for config {ConfigId}", config.Id);
        }
    }

    /// <summary>
    /// Notifies the source module of the execution outcome via the trigger's callback URL.
    /// No-op when the trigger carries no callback URL.
    /// </summary>
    private async Task FireCallbackAsync(
        ModuleTriggerEventDto triggerEvent,
        int triggerConfigId,
        int executionLogId,
        int? targetRecordId,
        string status,
        string? failureReason)
    {
        // An empty or whitespace-only URL also counts as absent, so nothing is sent.
        if (string.IsNullOrWhiteSpace(triggerEvent.CallbackUrl))
        {
            return;
        }

        var payload = new IncidentReporter.DAL.Models.DTOs.ModuleTrigger.TriggerCallbackPayloadDto
        {
            Status = status,
            TargetRecordId = targetRecordId,
            TriggerConfigId = triggerConfigId,
            ExecutionLogId = executionLogId,
            FailureReason = failureReason
        };

        // Exceptions from NotifyAsync are not caught here. Each caller's own try/catch decides how
        // they are handled.
        await _callbackService.NotifyAsync(triggerEvent.CallbackUrl, payload).ConfigureAwait(false);
    }
}

/*
 * Runs the update_status action of a trigger config for one trigger event. ExecuteAsync first
 * resolves a status mapping through FindMappingAsync, which stops when the source status is
 * unchanged, the conditions fail or no mapping matches. It then loads the ids of target-module
 * records linked to the source record and builds the source label once. Each target goes through
 * UpdateTargetAsync, which checks the execution log for this message id before calling the status
 * updater. Every outcome is written through InsertLogAsync, and exceptions from single records or
 * from log writes are caught and logged rather than thrown.
 */
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// Executes the 'update_status' action of a trigger config.
    /// Invoked when the source record's status changes, it resolves the configured target
    /// state type for that source status and moves every record of the target module that
    /// is linked to the source record to that status.
    /// </summary>
    public class StatusUpdateActionExecutor : IStatusUpdateActionExecutor
    {
        /// <summary>
        /// Sent to the status updater as the request's TriggerName on every update.
        /// </summary>
        private const string TriggerName = "TriggerEngine";
        /// <summary>
        /// The three values below are the only ones this class writes to ExecutionStatus.
        /// </summary>
        private const string StatusSuccess = "success";
        private const string StatusSkipped = "skipped";
        private const string StatusFailed = "failed";
        /// <summary>
        /// Key looked up in the event's SourceDbColumns to label the source record in history
        /// comments.
        /// </summary>
        private const string SourceUidColumn = "uid";

        /// <summary>
        /// {0} is the config name and {1} the source label. For example, config "Escalate" and
        /// label "linked record #42" give "Status updated automatically by trigger 'Escalate'
        /// because linked record #42 changed status."
        /// </summary>
        private const string HistoryCommentFormat =
            "Status updated automatically by trigger '{0}' because {1} changed status.";

        /// <summary>
        /// Longer reasons are cut in InsertLogAsync, so a 620-character exception message is stored
        /// as its first 500 characters.
        /// </summary>
        private const int MaxReasonLength = 500;

        private readonly ILogger _logger;
        private readonly ITriggerConfigRepository _configRepo;
        private readonly ITriggerExecutionLogRepository _logRepo;
        private readonly ITriggerEvaluationService _evaluationService;
        private readonly ILinkedRecordRepository _linkedRecordRepo;
        private readonly ITargetStatusUpdater _statusUpdater;

        public StatusUpdateActionExecutor(
            ILogger logger,
            ITriggerConfigRepository configRepo,
            ITriggerExecutionLogRepository logRepo,
            ITriggerEvaluationService evaluationService,
            ILinkedRecordRepository linkedRecordRepo,
            ITargetStatusUpdater statusUpdater)
        {
            _logger = logger;
            _configRepo = configRepo;
            _logRepo = logRepo;
            _evaluationService = evaluationService;
            _linkedRecordRepo = linkedRecordRepo;
            _statusUpdater = statusUpdater;
        }

        /// <summary>
        /// When no mapping is found, it returns without writing an execution log row; only the
        /// Serilog messages from FindMappingAsync remain. An empty link list writes a single
        /// skipped row with a null target.
        /// </summary>
        public async Task ExecuteAsync(string messageId, TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent)
        {
            var mapping = await FindMappingAsync(config, triggerEvent).ConfigureAwait(false);
            if (mapping == null) return;

            var targetRecordIds = await _linkedRecordRepo.GetLinkedRecordIdsAsync(
                triggerEvent.OrgId,
                triggerEvent.SourceModuleId,
                triggerEvent.SourceRecordId,
                config.TargetModuleId).ConfigureAwait(false);

            if (targetRecordIds.Count == 0)
            {
                await InsertLogAsync(new StatusUpdateLog(messageId, config, triggerEvent, null,
                    StatusSkipped, "No linked records found")).ConfigureAwait(false);
                return;
            }

            // Computed after the empty check and outside the loop, so the module name is read at
            // most once per event.
            var sourceLabel = await DescribeSourceRecordAsync(triggerEvent).ConfigureAwait(false);

            _logger.Information(
                "Config {ConfigId}: moving {Count} linked record(s) of module {TargetModuleId} to state type {TargetStateTypeId}",
                config.Id, targetRecordIds.Count, config.TargetModuleId, mapping.TargetStateTypeId);

            // Targets are updated one at a time. UpdateTargetAsync catches its own exceptions, so
            // the loop always reaches every id.
            foreach (var targetRecordId in targetRecordIds)
                await UpdateTargetAsync(messageId, config, triggerEvent, mapping, targetRecordId, sourceLabel)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Locates the status mapping for the source's new status, applying the configured
        /// conditions first. Returns null when the action should not run.
        /// </summary>
        private async Task<TriggerStatusMappingEntity?> FindMappingAsync(
            TriggerConfigEntity config,
            ModuleTriggerEventDto triggerEvent)
        {
            // Both a missing new state and an equal one count as no change. For example, previous
            // 3 and new 3 return null before the conditions are evaluated.
            if (triggerEvent.NewStateTypeId == null ||
                triggerEvent.NewStateTypeId == triggerEvent.PreviousStateTypeId)
            {
                _logger.Information(
                    "Config {ConfigId}: source status did not change. Nothing to update.", config.Id);
                return null;
            }

            if (!_evaluationService.EvaluateConditions(config, triggerEvent))
            {
                _logger.Information(
                    "Config {ConfigId}: conditions not met. Linked records not updated.", config.Id);
                return null;
            }

            var mappings = await _configRepo.GetStatusMappingsAsync(config.Id).ConfigureAwait(false);
            // Find returns the first mapping in list order, so a duplicate source state type is
            // ignored after its first entry.
            var mapping = mappings.Find(m => m.SourceStateTypeId == triggerEvent.NewStateTypeId);

            if (mapping == null)
            {
                _logger.Information(
                    "Config {ConfigId}: no status mapping for source state type {StateTypeId}.",
                    config.Id, triggerEvent.NewStateTypeId);
            }

            return mapping;
        }

        /// <summary>
        /// Records the outcome of attempting to update one target record. Per-record
        /// failures are logged and recorded rather than thrown, so one bad record never
        /// prevents the remaining linked records from being updated.
        /// </summary>
        private async Task UpdateTargetAsync(
            string messageId,
            TriggerConfigEntity config,
            ModuleTriggerEventDto triggerEvent,
            TriggerStatusMappingEntity mapping,
            int targetRecordId,
            string sourceLabel)
        {
            try
            {
                // Keyed on config, message id and target record, so a redelivered message skips
                // targets it already handled. No log row is written for this skip.
                var alreadyUpdated = await _logRepo.AlreadyUpdatedStatusAsync(
                    config.Id, messageId, targetRecordId).ConfigureAwait(false);
                if (alreadyUpdated)
                {
                    _logger.Information(
                        "Config {ConfigId}: record {TargetRecordId} already updated for message {MessageId}. Skipping.",
                        config.Id, targetRecordId, messageId);
                    return;
                }

                var request = BuildRequest(config, triggerEvent, mapping, sourceLabel);
                var result = await _statusUpdater.UpdateStatusAsync(
                    triggerEvent.OrgId, config.TargetModuleId, targetRecordId, request).ConfigureAwait(false);

                // A result with Updated false is stored as skipped, with the updater's message as
                // the reason and a null new state. The previous state is stored in both cases.
                await InsertLogAsync(new StatusUpdateLog(
                    messageId, config, triggerEvent, targetRecordId,
                    result.Updated ? StatusSuccess : StatusSkipped,
                    result.Updated ? null : result.Message)
                {
                    PreviousTargetStateTypeId = result.PreviousStateTypeId,
                    NewTargetStateTypeId = result.Updated ? mapping.TargetStateTypeId : null
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Config {ConfigId}: failed to update record {TargetRecordId} of module {TargetModuleId}",
                    config.Id, targetRecordId, config.TargetModuleId);

                // Covers exceptions from the duplicate check as well as from the update. The
                // previous and new state columns stay null here.
                await InsertLogAsync(new StatusUpdateLog(
                    messageId, config, triggerEvent, targetRecordId,
                    StatusFailed, ex.Message)).ConfigureAwait(false);
            }
        }

        private static UpdateModuleStatusRequestDto BuildRequest(
            TriggerConfigEntity config,
            ModuleTriggerEventDto triggerEvent,
            TriggerStatusMappingEntity mapping,
            string sourceLabel)
        {
            // ModifiedBy is the user carried on the event, and the same request is built for every
            // target of one event.
            return new UpdateModuleStatusRequestDto
            {
                NewStateTypeId = mapping.TargetStateTypeId,
                ModifiedBy = triggerEvent.CurrentUserId,
                TriggerName = TriggerName,
                SkipWhenAlreadyInState = true,
                HistoryComment = string.Format(HistoryCommentFormat, config.Name, sourceLabel)
            };
        }

        /// <summary>
        /// Builds a human readable label for the source record, used only in the history
        /// comment of the records it updates. Never throws.
        /// </summary>
        private async Task<string> DescribeSourceRecordAsync(ModuleTriggerEventDto triggerEvent)
        {
            // Falls back to the record id when the uid column is missing or blank. For example, id
            // 42 with no uid gives "#42".
            var recordLabel = triggerEvent.SourceDbColumns != null
                              && triggerEvent.SourceDbColumns.TryGetValue(SourceUidColumn, out var uid)
                              && !string.IsNullOrWhiteSpace(uid)
                ? uid
                : $"#{triggerEvent.SourceRecordId}";

            string? moduleName = null;
            try
            {
                // A failed name lookup is only logged as a warning, and the label falls back to
                // the generic form below.
                moduleName = await _linkedRecordRepo.GetModuleNameAsync(triggerEvent.SourceModuleId)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Could not read the name of module {ModuleId}", triggerEvent.SourceModuleId);
            }

            // Module "Incidents" with label "#42" gives "Incidents #42". A null or blank name
            // gives "linked record #42".
            return string.IsNullOrWhiteSpace(moduleName) ? $"linked record {recordLabel}" : $"{moduleName} {recordLabel}";
        }

        private async Task InsertLogAsync(StatusUpdateLog log)
        {
            try
            {
                // A null reason stays null, because the null-conditional comparison is false.
                var reason = log.Reason?.Length > MaxReasonLength
                    ? log.Reason[..MaxReasonLength]
                    : log.Reason;

                await _logRepo.InsertAsync(new TriggerExecutionLogEntity
                {
                    TriggerConfigId = log.Config.Id,
                    OrganisationId = log.TriggerEvent.OrgId,
                    SourceModuleId = log.TriggerEvent.SourceModuleId,
                    SourceRecordId = log.TriggerEvent.SourceRecordId,
                    TriggerEvent = log.TriggerEvent.TriggerEvent,
                    ActionType = "update_status",
                    TargetModuleId = log.Config.TargetModuleId,
                    TargetRecordId = log.TargetRecordId,
                    SourceMessageId = log.MessageId,
                    PreviousTargetStateTypeId = log.PreviousTargetStateTypeId,
                    NewTargetStateTypeId = log.NewTargetStateTypeId,
                    ExecutionStatus = log.Status,
                    FailureReason = reason,
                    ExecutedOn = DateTime.UtcNow,
                    ExecutedBy = log.TriggerEvent.CurrentUserId
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failed log insert does not stop the caller or the
                // remaining targets.
                _logger.Fatal(ex, "Failed to log status update for config {ConfigId}, record {TargetRecordId}",
                    log.Config.Id, log.TargetRecordId);
            }
        }

        /// <param name="TargetRecordId">Null when the action itself was skipped as a whole.</param>
        private sealed record StatusUpdateLog(
            string MessageId,
            TriggerConfigEntity Config,
            ModuleTriggerEventDto TriggerEvent,
            int? TargetRecordId,
            string Status,
            string? Reason)
        {
            /// <summary>
            /// Set only on the success or skipped path of UpdateTargetAsync.
            /// </summary>
            public int? PreviousTargetStateTypeId { get; init; }

            public int? NewTargetStateTypeId { get; init; }
        }
    }
}

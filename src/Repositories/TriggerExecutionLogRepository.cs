/*
 * Stores trigger execution rows and answers "was this already done" questions from the same table.
 * Both checks count only rows whose ExecutionStatus is "success", so failed attempts can run
 * again. AlreadyExecutedAsync keys on source record and target module. AlreadyUpdatedStatusAsync
 * keys on source message and target record for "update_status" actions.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.ModuleTriggerEngine.Data;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Repositories
{
    public class TriggerExecutionLogRepository : ITriggerExecutionLogRepository
    {
        private readonly DatabaseContext _db;

        public TriggerExecutionLogRepository(DatabaseContext db) => _db = db;

        /// <summary>
        /// Returns true if a success log already exists for the same
        /// trigger + source record + event + target module combination.
        /// Prevents double-creation on retry.
        /// </summary>
        public async Task<bool> AlreadyExecutedAsync(
            int triggerConfigId, int sourceRecordId,
            string triggerEvent, int targetModuleId)
            => await _db.TriggerExecutionLogs
                .AnyAsync(l =>
                    l.TriggerConfigId == triggerConfigId &&
                    l.SourceRecordId == sourceRecordId &&
                    l.TriggerEvent == triggerEvent &&
                    l.TargetModuleId == targetModuleId &&
                    l.ExecutionStatus == "success")
                .ConfigureAwait(false);

        /// <summary>
        /// This keys on the message id rather than the source record, so the same message updating
        /// the same target record is detected even across different records' events.
        /// </summary>
        public async Task<bool> AlreadyUpdatedStatusAsync(
            int triggerConfigId, string sourceMessageId, int targetRecordId)
            => await _db.TriggerExecutionLogs
                .AnyAsync(l =>
                    l.TriggerConfigId == triggerConfigId &&
                    l.SourceMessageId == sourceMessageId &&
                    l.TargetRecordId == targetRecordId &&
                    l.ActionType == "update_status" &&
                    l.ExecutionStatus == "success")
                .ConfigureAwait(false);

        /// <summary>
        /// Saves immediately, which also writes any other pending changes tracked by the shared
        /// context. The returned Id is read after saving, when EF Core has filled in a
        /// store-generated key.
        /// </summary>
        public async Task<int> InsertAsync(TriggerExecutionLogEntity log)
        {
            _db.TriggerExecutionLogs.Add(log);
            await _db.SaveChangesAsync().ConfigureAwait(false);
            return log.Id;
        }
    }
}

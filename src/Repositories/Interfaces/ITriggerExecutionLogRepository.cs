/*
 * Keeps trigger execution logs: one check looks up a creation run by config, source record, event
 * and target module, another looks up a status update by config, source message id and target
 * record, and InsertAsync adds an entry and returns an int.
 */
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Repositories.Interfaces
{
    public interface ITriggerExecutionLogRepository
    {
        Task<bool> AlreadyExecutedAsync(int triggerConfigId, int sourceRecordId, string triggerEvent, int targetModuleId);
        Task<bool> AlreadyUpdatedStatusAsync(int triggerConfigId, string sourceMessageId, int targetRecordId);
        Task<int> InsertAsync(TriggerExecutionLogEntity log);
    }
}

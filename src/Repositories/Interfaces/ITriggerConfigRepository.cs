using TELMEVO.ModuleTriggerEngine.Entities.Models;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TELMEVO.ModuleTriggerEngine.Repositories.Interfaces
{
    /// <summary>
    /// Supplies trigger configurations and their mappings to the router.
    /// </summary>
    public interface ITriggerConfigRepository
    {
        /// <summary>
        /// Returns active configs for the org filtered by source module + trigger event.
        /// </summary>
        Task<List<TriggerConfigEntity>> GetActiveConfigsAsync(int orgId, int sourceModuleId, string triggerEvent, int? sourceModuleTypeId);

        /// <summary>
        /// Field mappings belong to one trigger config.
        /// </summary>
        Task<List<TriggerFieldMappingEntity>> GetFieldMappingsAsync(int triggerConfigId);
        /// <summary>
        /// Status mappings are loaded separately from field mappings and are keyed by the same
        /// config ID.
        /// </summary>
        Task<List<TriggerStatusMappingEntity>> GetStatusMappingsAsync(int triggerConfigId);
    }
}

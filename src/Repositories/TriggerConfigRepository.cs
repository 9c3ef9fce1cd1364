/*
 * Reads trigger configuration rows through the EF Core context, keeping only rows with Status 1
 * and returning materialized lists. GetActiveConfigsAsync selects configs for one organisation,
 * source module and trigger event, and the field and status mappings are then fetched per config
 * id.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.ModuleTriggerEngine.Data;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Repositories
{
    public class TriggerConfigRepository : ITriggerConfigRepository
    {
        private readonly DatabaseContext _db;

        public TriggerConfigRepository(DatabaseContext db) => _db = db;

        /// <summary>
        /// A config with a null SourceModuleTypeId applies to every module type. A typed config
        /// matches only the same type, so a null sourceModuleTypeId returns just the untyped
        /// configs.
        /// </summary>
        public async Task<List<TriggerConfigEntity>> GetActiveConfigsAsync(
            int orgId, int sourceModuleId, string triggerEvent, int? sourceModuleTypeId)
            => await _db.TriggerConfigs
                .Where(c =>
                    c.OrganisationId == orgId &&
                    c.SourceModuleId == sourceModuleId &&
                    c.TriggerEvent == triggerEvent &&
                    (c.SourceModuleTypeId == null || c.SourceModuleTypeId == sourceModuleTypeId) &&
                    c.Status == 1)
                .ToListAsync()
                .ConfigureAwait(false);

        public async Task<List<TriggerFieldMappingEntity>> GetFieldMappingsAsync(int triggerConfigId)
            => await _db.TriggerFieldMappings
                .Where(m => m.TriggerConfigId == triggerConfigId && m.Status == 1)
                .ToListAsync()
                .ConfigureAwait(false);

        public async Task<List<TriggerStatusMappingEntity>> GetStatusMappingsAsync(int triggerConfigId)
            => await _db.TriggerStatusMappings
                .Where(m => m.TriggerConfigId == triggerConfigId && m.Status == 1)
                .ToListAsync()
                .ConfigureAwait(false);
    }
}

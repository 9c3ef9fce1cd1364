using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// Adapts the shared ModuleStatusRepo to the engine's ITargetStatusUpdater contract.
    /// The shared repository sits in the DAL layer and needs no HTTP context or log table,
    /// which is what allows it to be called from this service.
    /// </summary>
    public class TargetStatusUpdater : ITargetStatusUpdater
    {
        private readonly string _connectionString;

        public TargetStatusUpdater(IConfiguration configuration)
        {
            // A missing connection string becomes empty here instead of failing at startup, so the
            // problem only shows when an update is attempted.
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
        }

        public Task<UpdateModuleStatusResultDto> UpdateStatusAsync(
            int orgId,
            int moduleId,
            int recordId,
            UpdateModuleStatusRequestDto request)
        {
            // A new repository is created for every call, so no connection state is shared between
            // updates.
            var repository = new ModuleStatusRepo(_connectionString);
            return repository.UpdateStatusAsync(orgId, moduleId, recordId, request);
        }
    }
}

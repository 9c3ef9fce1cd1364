using Dapper;
using MySqlConnector;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TELMEVO.ModuleTriggerEngine.Services.Interfaces
{
    /// <summary>
    /// Strategy interface — each implementation handles one target module (or module type).
    /// To add a new target module creation: implement this interface and register it in DI.
    /// </summary>
    public interface ITargetRecordCreationService
    {
        /// <summary>
        /// Called before CreateRecordAsync to pick the implementation for a target module. If more
        /// than one implementation returns true for the same module, which one is used depends on
        /// how the resolver chooses.
        /// </summary>
        bool CanHandle(int targetModuleId);

        /// <summary>
        /// Creates a new target module record.
        /// Returns the new record ID, or null if creation was skipped.
        /// </summary>
        Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields);
    }
}

using IncidentReporter.DAL;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Repositories.Interfaces
{
    /// <summary>
    /// Reads the links between module records and looks up module names.
    /// </summary>
    public interface ILinkedRecordRepository
    {
        /// <summary>
        /// Returns record IDs in <paramref name="targetModuleId"/> that are linked to
        /// <paramref name="sourceModuleId"/>/<paramref name="sourceRecordId"/>.
        /// </summary>
        Task<List<int>> GetLinkedRecordIdsAsync(int orgId, int sourceModuleId, int sourceRecordId, int targetModuleId);

        /// <summary>Returns the module name, or null when not found.</summary>
        Task<string?> GetModuleNameAsync(int moduleId);
    }
}

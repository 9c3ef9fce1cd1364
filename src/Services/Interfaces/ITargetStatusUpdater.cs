/*
 * Updates the status of one record, picked by org, module and record id, from a request DTO and
 * returns a result DTO for the outcome.
 */
using Microsoft.EntityFrameworkCore;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySqlConnector;
using Dapper;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Services.Interfaces
{
    public interface ITargetStatusUpdater
    {
        Task<UpdateModuleStatusResultDto> UpdateStatusAsync(
            int orgId,
            int moduleId,
            int recordId,
            UpdateModuleStatusRequestDto request);
    }
}

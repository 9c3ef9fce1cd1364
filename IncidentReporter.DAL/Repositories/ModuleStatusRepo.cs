using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class ModuleStatusRepo
{
    public ModuleStatusRepo(string connectionString)
    {
    }
    public Task<IncidentReporter.DAL.Models.DTOs.ModuleStatus.UpdateModuleStatusResultDto> UpdateStatusAsync(int orgId, int moduleId, int recordId, IncidentReporter.DAL.Models.DTOs.ModuleStatus.UpdateModuleStatusRequestDto request) => throw new NotImplementedException();
}

using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class TaltetorRepo
{
    public TaltetorRepo(string connectionString)
    {
    }
    public int GetAcmModuleIdByModuleName(string moduleName) => throw new NotImplementedException();
}

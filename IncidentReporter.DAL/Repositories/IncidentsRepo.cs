using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class IncidentsRepo
{
    public IncidentsRepo(string connectionString)
    {
    }
    public LocationDBO? GetLocationByOrgIdAndId(int orgId, int siteId) => throw new NotImplementedException();
}

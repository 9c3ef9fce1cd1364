using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class LastMinuteRiskAssessmentRepo
{
    public LastMinuteRiskAssessmentRepo(MySqlConnection conn)
    {
    }
    public Task<List<string>> GetExistingLastMinuteRiskAssessmentUidsAsync(int orgId) => throw new NotImplementedException();
    public Task<int> InsertLastMinuteRiskAssessmentAsync(LastMinuteRiskAssessmentDbo record, MySqlTransaction transaction) => throw new NotImplementedException();
    public Task InsertLastMinuteRiskAssessmentChecksAsync(LastMinuteRiskAssessmentChecksDbo checks, MySqlTransaction transaction) => throw new NotImplementedException();
}

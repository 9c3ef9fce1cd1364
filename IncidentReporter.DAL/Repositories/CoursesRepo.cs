using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class CoursesRepo
{
    public CoursesRepo(string connectionString)
    {
    }
    public Task<List<PwaDefaultCourseBatchDBO>> GetDefaultCourseBatchesForVisitorAsync(int orgId, int siteId) => throw new NotImplementedException();
    public List<int> GetUserBatchIds(int userId) => throw new NotImplementedException();
    public Task<string?> GetParticipantCourseStatusAsync(int userId, int batchId) => throw new NotImplementedException();
    public void UpdateParticipantCourseStatus(int userId, int batchId, ParticipantCourseStatus status, DateTime modifiedOn, int modifiedBy) => throw new NotImplementedException();
    public void DeactivateParticipantQuizzes(int userId, int batchId, DateTime modifiedOn, int modifiedBy) => throw new NotImplementedException();
    public void UpdateParticipantResult(int userId, int batchId, string? result, int? marks, DateTime modifiedOn, int modifiedBy) => throw new NotImplementedException();
    public void BulkAddBatchParticipants(List<BatchParticipantsDBO> participants) => throw new NotImplementedException();
}

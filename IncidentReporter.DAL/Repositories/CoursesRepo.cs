/*
 * Reads and updates course batch membership for users: a site's default batches, a user's batches
 * and course status, results, quiz deactivation and bulk participant inserts. Each method builds a
 * fresh connection through Connect and disposes it at the end, and Dapper opens it for the call.
 * As a result, no two calls share a transaction. Some methods are synchronous and some are async.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

/// <summary>Participant rows and quiz attempts count only while status = 1.</summary>
public class CoursesRepo
{
    private readonly string _connectionString;

    public CoursesRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Returns an unopened connection; each caller disposes it with using.
    /// </summary>
    private MySqlConnection Connect() => new(_connectionString);

    public async Task<List<PwaDefaultCourseBatchDBO>> GetDefaultCourseBatchesForVisitorAsync(int orgId, int siteId)
    {
        using var conn = Connect();
        // Ordering by id keeps the list order the same from one call to the next.
        var rows = await conn.QueryAsync<PwaDefaultCourseBatchDBO>(
            @"SELECT training_batch_id AS TrainingBatchId FROM pwa_default_courses
              WHERE organisation_id = @OrgId AND location_id = @SiteId AND status = 1 ORDER BY id",
            new { OrgId = orgId, SiteId = siteId });
        return rows.ToList();
    }

    public List<int> GetUserBatchIds(int userId)
    {
        using var conn = Connect();
        // DISTINCT folds several active rows for the same batch into one id.
        return conn.Query<int>("SELECT DISTINCT batch_id FROM batch_participants WHERE user_id = @UserId AND status = 1",
            new { UserId = userId }).ToList();
    }

    public async Task<string?> GetParticipantCourseStatusAsync(int userId, int batchId)
    {
        using var conn = Connect();
        // When the pair has several active rows, the one with the highest id wins; the result is
        // null when there is none.
        return await conn.ExecuteScalarAsync<string?>(
            @"SELECT participant_course_status FROM batch_participants
              WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1 ORDER BY id DESC LIMIT 1",
            new { UserId = userId, BatchId = batchId });
    }

    public void UpdateParticipantCourseStatus(int userId, int batchId, ParticipantCourseStatus status, DateTime modifiedOn, int modifiedBy)
    {
        using var conn = Connect();
        // The enum is stored as its name text, not its number. Every active row for the user and
        // batch is updated, and matching zero rows is not an error.
        conn.Execute(
            @"UPDATE batch_participants SET participant_course_status = @Status, modified_on = @ModifiedOn, modified_by = @ModifiedBy
              WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1",
            new { Status = status.ToString(), ModifiedOn = modifiedOn, ModifiedBy = modifiedBy, UserId = userId, BatchId = batchId });
    }

    public void DeactivateParticipantQuizzes(int userId, int batchId, DateTime modifiedOn, int modifiedBy)
    {
        using var conn = Connect();
        // Setting status 0 stops these attempts from counting; rows that are already inactive keep
        // their audit fields.
        conn.Execute(
            @"UPDATE participant_quizzes SET status = 0, modified_on = @ModifiedOn, modified_by = @ModifiedBy
              WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1",
            new { ModifiedOn = modifiedOn, ModifiedBy = modifiedBy, UserId = userId, BatchId = batchId });
    }

    public void UpdateParticipantResult(int userId, int batchId, string? result, int? marks, DateTime modifiedOn, int modifiedBy)
    {
        using var conn = Connect();
        // A null result or null marks writes SQL NULL over any earlier value.
        conn.Execute(
            @"UPDATE batch_participants SET result = @Result, marks = @Marks, modified_on = @ModifiedOn, modified_by = @ModifiedBy
              WHERE user_id = @UserId AND batch_id = @BatchId AND status = 1",
            new { Result = result, Marks = marks, ModifiedOn = modifiedOn, ModifiedBy = modifiedBy, UserId = userId, BatchId = batchId });
    }

    public void BulkAddBatchParticipants(List<BatchParticipantsDBO> participants)
    {
        using var conn = Connect();
        // Dapper runs the INSERT once per list element and an empty list inserts nothing. There is
        // no transaction, so a failure partway through leaves the earlier rows in place.
        conn.Execute(
            @"INSERT INTO batch_participants
                (batch_id, user_id, participant_course_status, status, created_on, modified_on, created_by, modified_by)
              VALUES (@BatchId, @UserId, @ParticipantCourseStatus, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy)",
            participants);
    }
}

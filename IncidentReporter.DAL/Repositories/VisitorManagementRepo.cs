/*
 * Reads the visitor user id of one visitor management record, scoped to its organisation.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class VisitorManagementRepo
{
    private readonly string _connectionString;

    public VisitorManagementRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<VisitorManagementDbo?> GetRecordByIdAsync(int orgId, int id)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Null when the id is unknown or belongs to another organisation.
        return await conn.QueryFirstOrDefaultAsync<VisitorManagementDbo>(
            "SELECT visitor_user_id AS VisitorUserId FROM visitor_management WHERE id = @Id AND organisation_id = @OrgId",
            new { OrgId = orgId, Id = id });
    }
}

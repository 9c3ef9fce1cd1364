/*
 * Reads the short codes and existing uids used for action tracker records, and inserts trackers,
 * their checks and their assignees. Each read opens a connection of its own from the stored string
 * and disposes it. The three inserts run on the caller's connection and transaction, one INSERT
 * per row through ModuleRecordSql. A caller that passes the same transaction to all three can
 * therefore commit or roll them back together.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class ActionTrackersRepo
{
    private readonly string _connectionString;

    public ActionTrackersRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<ActionTrackerShortCodesBulkDto> GetActionTrackerShortCodesBulk(int orgId, int categoryId, int moduleId, List<int> siteIds)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Site ids that belong to another organisation are filtered out here, so they are missing
        // from the returned dictionary rather than mapped to null.
        var sites = await conn.QueryAsync<(int Id, string? ShortCode)>(
            "SELECT id, site_short_code FROM locations WHERE organisation_id = @OrgId AND id IN @SiteIds",
            new { OrgId = orgId, SiteIds = siteIds });
        // The initializer awaits its two queries one after the other on the same connection; a
        // site whose short code is null maps to null.
        return new ActionTrackerShortCodesBulkDto
        {
            OrganisationShortCode = await conn.ExecuteScalarAsync<string?>(
                "SELECT organisation_short_code FROM organisations WHERE id = @OrgId", new { OrgId = orgId }),
            ActionTrackerCategoryShortCode = await ModuleRecordSql.GetCategoryShortCodeAsync(conn, orgId, categoryId, moduleId),
            SiteShortCodes = sites.ToDictionary(s => s.Id, s => s.ShortCode)
        };
    }

    public async Task<List<string>> GetExistingActionTrackerUids(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await ModuleRecordSql.GetUidsAsync(conn, "action_trackers", orgId);
    }

    /// <summary>Ids in input order.</summary>
    public Task<List<int>> InsertActionTrackersBulkAsync(List<ActionTrackersDbo> trackers, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAllAsync(conn, "action_trackers", trackers, transaction);

    public Task InsertChecksBulkAsync(List<ActionTrackerChecksDbo> checks, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAllAsync(conn, "action_trackers_checks", checks, transaction);

    public Task InsertActionTrackerAssigneesAsync(List<ActionTrackersAssigneesDbo> assignees, MySqlConnection conn, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAllAsync(conn, "action_trackers_assignees", assignees, transaction);
}

/*
 * Looks up a site's short code synchronously, on a connection opened for the call.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class IncidentsRepo
{
    private readonly string _connectionString;

    public IncidentsRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>Active sites only.</summary>
    public LocationDBO? GetLocationByOrgIdAndId(int orgId, int siteId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Returns null for a missing site or one owned by another organisation; only SiteShortCode
        // is filled.
        return conn.QueryFirstOrDefault<LocationDBO>(
            @"SELECT site_short_code AS SiteShortCode FROM locations
              WHERE id = @SiteId AND organisation_id = @OrgId AND status = 1",
            new { OrgId = orgId, SiteId = siteId });
    }
}

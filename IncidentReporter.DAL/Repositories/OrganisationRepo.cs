/*
 * Read-only lookups of one organisation's codes, settings, preferences, sub-domain and time zone.
 * Each method opens and disposes its own connection, and each returns null or empty when the
 * organisation is missing.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class OrganisationRepo
{
    private readonly string _connectionString;

    public OrganisationRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<OrganisationDBO?> GetOrgById(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await conn.QueryFirstOrDefaultAsync<OrganisationDBO>(
            @"SELECT organisation_short_code AS OrganisationShortCode, additional_settings AS AdditionalSettings
              FROM organisations WHERE id = @OrgId", new { OrgId = orgId });
    }

    public async Task<OrganisationPreferencesDBO?> GetOrganisationPreferences(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // When an organisation has several preference rows, only the one with the lowest id is
        // used.
        return await conn.QueryFirstOrDefaultAsync<OrganisationPreferencesDBO>(
            "SELECT page_flags AS PageFlags FROM organisation_preferences WHERE organisation_id = @OrgId ORDER BY id LIMIT 1",
            new { OrgId = orgId });
    }

    public async Task<string> GetSubDomainByOrgIdAsync(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Returns an empty string both when the organisation is missing and when its sub_domain is
        // NULL.
        return await conn.ExecuteScalarAsync<string?>(
            "SELECT sub_domain FROM organisations WHERE id = @OrgId", new { OrgId = orgId }) ?? string.Empty;
    }

    /// <summary>
    /// Synchronous, unlike the other methods; returns null when the row or the column is missing.
    /// </summary>
    public string? GetTimeZoneByOrgId(int orgId)
    {
        using var conn = new MySqlConnection(_connectionString);
        return conn.ExecuteScalar<string?>("SELECT time_zone FROM organisations WHERE id = @OrgId", new { OrgId = orgId });
    }
}

/*
 * Reads and writes pre-start-up safety review records through the shared ModuleRecordSql helpers.
 * It works on a connection handed in by the caller, so the inserts can join the caller's
 * transaction.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class PreStartupSafetyReviewRepo
{
    /// <summary>
    /// Owned by the caller: this class never opens or disposes it.
    /// </summary>
    private readonly MySqlConnection _conn;

    public PreStartupSafetyReviewRepo(MySqlConnection conn)
    {
        _conn = conn;
    }

    public Task<List<string>> GetExistingPreStartupSafetyReviewUids(int orgId) =>
        ModuleRecordSql.GetUidsAsync(_conn, "pre_startup_safety_review", orgId);

    /// <summary>
    /// SiteShortCode is null when the site does not belong to the organisation. A missing
    /// organisation gives an empty ShortCodeDTO, not null.
    /// </summary>
    public ShortCodeDTO GetPreStartupSafetyReviewShortCodesByOrgId(int orgId, int siteId) =>
        _conn.QueryFirstOrDefault<ShortCodeDTO>(
            @"SELECT o.organisation_short_code AS OrganisationShortCode,
                     (SELECT l.site_short_code FROM locations l WHERE l.id = @SiteId AND l.organisation_id = o.id) AS SiteShortCode
              FROM organisations o WHERE o.id = @OrgId",
            new { OrgId = orgId, SiteId = siteId }) ?? new ShortCodeDTO();

    public Task<int> InsertPreStartupSafetyReviewAsync(PreStartupSafetyReviewDbo record, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "pre_startup_safety_review", record, transaction);

    public Task InsertPreStartupSafetyReviewChecksAsync(PreStartupSafetyReviewChecksDbo checks, MySqlTransaction transaction) =>
        ModuleRecordSql.InsertAsync(_conn, "pre_startup_safety_review_checks", checks, transaction);
}

/*
 * Tests that routing a "created" event for a visitor_management record (module 14) through the
 * shared engine fixture produces a user (module 13) with its login, organisation membership, role,
 * site, company, course enrolment and a link back on the visit. Each test seeds its own tenant
 * with a default role, a default course batch at the site and a 14 → 13 record config, then
 * inserts a visit with its company check and routes the event. The created user is found through
 * the success row in module_trigger_execution_logs. A returning visit passes the first user's id
 * in visitor_user_id and must reuse that user.
 */
using Dapper;
using MySql.Data.MySqlClient;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>A Visitor Management record (14) creates its visitor's user (Users, 13).</summary>
[Collection("engine")]
public class VisitorUserTests(EngineFixture engine)
{
    /// <summary>
    /// One check whose Value 42 has a configuration targeting Companies; the first test expects
    /// exactly this 42 in user_companies.
    /// </summary>
    private const string CompanyChecks =
        "{\"Sections\":[{\"Id\":1,\"Checks\":[{\"Id\":\"company\",\"Value\":42," +
        "\"CheckConfiguration\":{\"ModuleAssociationConfiguration\":{\"targetModule\":\"Companies\"}}}]}]}";

    // A tenant with default visitor role 5, default course batch 77 at its site, and a Visitor Management → Users config.
    private static async Task<(int OrgId, int SiteId)> TenantAsync(MySqlConnection db)
    {
        // The third value returned by the tenant seed is not needed here.
        var (orgId, siteId, _) = await Seed.TenantAsync(db);
        // Role 5 is the single acm_role_id the first test expects on the new user.
        await Seed.InsertAsync(db, "pwa_qrcode_default_roles", new { organisation_id = orgId, acm_role_id = 5 });
        // Batch 77 is tied to this site, so the new user is expected in batch 77 with status
        // Planned.
        await Seed.InsertAsync(db, "pwa_default_courses", new { organisation_id = orgId, location_id = siteId, training_batch_id = 77 });
        // Maps visitor_name and mobile_number from the visit to the same columns on the user.
        await Seed.CreateRecordConfigAsync(db, orgId, 14, 13,
            new { source_type = "db_column", source_db_column = "visitor_name", target_type = "db_column", target_db_column = "visitor_name" },
            new { source_type = "db_column", source_db_column = "mobile_number", target_type = "db_column", target_db_column = "mobile_number" });
        return (orgId, siteId);
    }

    // A visit (visitor_management row with its company check) routed through the engine; returns the row id.
    private async Task<int> VisitAsync(MySqlConnection db, int orgId, int siteId, int? visitorUserId = null)
    {
        // visitor_user_id stays null on a first visit; a returning visit carries the earlier
        // user's id.
        var vmId = await Seed.InsertAsync(db, "visitor_management", new { organisation_id = orgId, visitor_user_id = visitorUserId });
        await Seed.InsertAsync(db, "visitor_management_checks", new { visitor_management_id = vmId, organisation_id = orgId, checks = CompanyChecks });
        // The visit row is inserted without a name or mobile number; those values, and the site id
        // as a string, travel with the event in SourceDbColumns.
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 14, SourceRecordId = vmId, TriggerEvent = "created", CurrentUserId = 7,
            SourceDbColumns = new() { ["site_id"] = siteId.ToString(), ["visitor_name"] = "Vera Visitor", ["mobile_number"] = "555 0100" }
        });
        return vmId;
    }

    /// <summary>
    /// Dapper returns the first column of the first row; with no success row for the visit, the int
    /// result is 0.
    /// </summary>
    private static Task<int> UserOfVisitAsync(MySqlConnection db, int vmId)
        => db.ExecuteScalarAsync<int>(
            "SELECT target_record_id FROM module_trigger_execution_logs WHERE source_module_id = 14 AND source_record_id = @vmId AND execution_status = 'success'",
            new { vmId });

    [Fact]
    public async Task First_visit_creates_the_user_with_login_organisation_roles_site_company_courses_and_back_fill()
    {
        await using var db = engine.Db();
        var (orgId, siteId) = await TenantAsync(db);
        var vmId = await VisitAsync(db, orgId, siteId);

        var userId = await UserOfVisitAsync(db, vmId);
        // The single visitor_name value comes back split at the space into first and last name, as
        // the expected tuple shows.
        var user = await db.QuerySingleAsync("SELECT first_name, last_name, mobile_number, user_uid FROM users WHERE id = @userId", new { userId });
        Assert.Equal(("Vera", "Visitor", "555 0100"), ((string)user.first_name, (string)user.last_name, (string)user.mobile_number));
        // The login row must carry the same user_uid as the users row.
        Assert.Equal((string)user.user_uid, await db.ExecuteScalarAsync<string>(
            "SELECT user_uid FROM user_logins WHERE user_id = @userId AND organisation_id = @orgId", new { userId, orgId }));
        // CONCAT_WS joins role, user type and verification status with '|' so one string
        // comparison checks all three.
        Assert.Equal("Visitor|Visitor|PendingVerification", await db.ExecuteScalarAsync<string>(
            "SELECT CONCAT_WS('|', role, user_type, verification_status) FROM user_organisation WHERE user_id = @userId AND organisation_id = @orgId", new { userId, orgId }));
        // A one-element list, so a second role on the user would also fail the test.
        Assert.Equal([5], await db.QueryAsync<int>("SELECT acm_role_id FROM user_acm_roles WHERE user_id = @userId AND organisation_id = @orgId", new { userId, orgId }));
        Assert.Equal([siteId], await db.QueryAsync<int>("SELECT location_id FROM user_incident_sites WHERE user_id = @userId", new { userId }));
        Assert.Equal([42], await db.QueryAsync<int>("SELECT company_id FROM user_companies WHERE user_id = @userId AND organisation_id = @orgId", new { userId, orgId }));
        // Each enrolment comes back as batch id and status, e.g. "77 Planned".
        Assert.Equal(["77 Planned"], await db.QueryAsync<string>("SELECT CONCAT(batch_id, ' ', participant_course_status) FROM batch_participants WHERE user_id = @userId", new { userId }));
        // The visit row is back-filled with the id of the user it created.
        Assert.Equal(userId, await db.ExecuteScalarAsync<int>("SELECT visitor_user_id FROM visitor_management WHERE id = @vmId", new { vmId }));
    }

    [Fact]
    public async Task Returning_visitor_reuses_the_user()
    {
        await using var db = engine.Db();
        var (orgId, siteId) = await TenantAsync(db);
        var userId = await UserOfVisitAsync(db, await VisitAsync(db, orgId, siteId));

        var secondVisit = await VisitAsync(db, orgId, siteId, visitorUserId: userId);

        // Both visits log the same target user.
        Assert.Equal(userId, await UserOfVisitAsync(db, secondVisit));
        // No newer users row with the same first name means no second user was created.
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM users WHERE id > @userId AND first_name = 'Vera'", new { userId }));
        // An exact count of two in the organisation shows the returning visit added no membership
        // row.
        Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM user_organisation WHERE organisation_id = @orgId", new { orgId }));
        // Exactly one enrolment: the returning visit does not enrol the user again.
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM batch_participants WHERE user_id = @userId", new { userId }));
    }
}

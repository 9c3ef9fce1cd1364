/*
 * Runs CreateRecordJob for safety_alerts with no UID-format options, a mapped site and text, and
 * an assignee from a mapping, then checks the UID, the audit text and the assignee row.
 */
using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class SafetyAlertsCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_safety_alert_with_its_assignee()
    {
        // The UID format is fixed (no page flags); its category code comes from the category name.
        var record = await CreateRecordJob.RunAsync(engine, 11, "safety_alerts", "alert", "safety_alert_id", null, null,
            scope: Scope.Category, siteFrom: "db_column", textFrom: "check_value", assignTo: "db_column");
        // The yy part is the two-digit current UTC year, placed between the category code and the
        // serial.
        Assert.Equal($"SA/ORG/SITE/CXX/{DateTime.UtcNow:yy}/00001", record.Uid);
        // The audit text names the user created by the seed.
        Assert.Contains("Test User", record.Audit);
        await using var db = engine.Db();
        // A single assignee row is expected, naming the seeded user.
        Assert.Equal([record.UserId], await db.QueryAsync<int>(
            "SELECT assigned_to FROM safety_alerts_assignees WHERE safety_alert_id = @Id", new { record.Id }));
    }
}

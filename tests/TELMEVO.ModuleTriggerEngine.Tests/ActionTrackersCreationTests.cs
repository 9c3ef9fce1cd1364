/*
 * Runs a create_record job into module 1 with 1_1 copied from the source's desc check and the
 * seeded user mapped into check 1_3, then checks the UID, the user check's display value and that
 * exactly one assignee row holds that user.
 */
using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class ActionTrackersCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_action_tracker_with_the_user_check_as_assignee()
    {
        var record = await CreateRecordJob.RunAsync(engine, 1, "action_trackers", "action_tracker", "action_tracker_id",
            "ActionTrackerUidFormatOptions", "At_SSC/OrganisationShortCode/SiteShortCode/ActionTrackerCategoryShortCode/FiveDigitSerialNumber",
            textFrom: "check_value", assignTo: "check_value");
        Assert.Equal("AT/ORG/SITE/CAT/00001", record.Uid);
        Assert.Contains("\"DisplayValue\":\"Test User\"", record.Checks);
        await using var db = engine.Db();
        Assert.Equal([record.UserId], await db.QueryAsync<int>(
            "SELECT assigned_to FROM action_trackers_assignees WHERE action_tracker_id = @Id", new { record.Id }));
    }
}

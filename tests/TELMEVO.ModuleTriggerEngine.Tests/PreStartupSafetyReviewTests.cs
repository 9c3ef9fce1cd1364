/*
 * Covers pre-startup safety reviews twice: once through CreateRecordJob with the full format, and
 * once by seeding by hand a category whose configuration column holds the JSON literal null.
 */
using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class PreStartupSafetyReviewTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_pre_startup_safety_review()
    {
        // With default scope and site source, the P_SSC attribute is expected as P between SITE
        // and the serial.
        var record = await CreateRecordJob.RunAsync(engine, 9, "pre_startup_safety_review", "pssr", "pssr_id",
            "PreStartupSafetyReviewUIDFormatOptions", "OrganisationShortCode/SiteShortCode/P_SSC/FiveDigitSerialNumber");
        Assert.Equal("ORG/SITE/P/00001", record.Uid);
    }

    [Fact]
    public async Task A_category_whose_configuration_is_not_an_object_still_gets_its_review()
    {
        await using var db = engine.Db();
        // The page flags list only P_SSC and FiveDigitSerialNumber, so the expected UID has no
        // organisation or site part.
        var (orgId, siteId, userId) = await Seed.TenantAsync(db,
            """[{"PreStartupSafetyReviewUIDFormatOptions":{"Attributes":["P_SSC","FiveDigitSerialNumber"]}}]""");
        // The configuration string "null" is valid JSON but not an object.
        var categoryId = await Seed.InsertAsync(db, "category_configurations",
            new { organisation_id = orgId, module_id = 9, name = "Category", short_code = "CAT", status = 1, configuration = "null" });
        // Maps static values from source module 3 into the review's category_id and site_id
        // columns.
        await Seed.CreateRecordConfigAsync(db, orgId, 3, 9,
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" });
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = 1, TriggerEvent = "created", CurrentUserId = userId
        });
        // Exactly one review is expected for the organisation, so a second or missing row fails.
        Assert.Equal(["P/00001"], await db.QueryAsync<string>(
            "SELECT uid FROM pre_startup_safety_review WHERE organisation_id = @orgId", new { orgId }));
    }
}

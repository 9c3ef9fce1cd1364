/*
 * Runs a create_record job into module 2 with a category-scoped association config and no site
 * mapping, so the record's site must come from the event's site_id, and checks the generated UID.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class BreakdownMaintenanceTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_breakdown_maintenance_record()
    {
        var record = await CreateRecordJob.RunAsync(engine, 2, "breakdown_maintenance", "breakdown_maintenance", "breakdown_maintenance_id",
            "BreakdownMaintenanceUIDFormatOptions", "OrganisationShortCode/SiteShortCode/BreakdownMaintenanceTypeShortCode/FiveDigitSerialNumber",
            scope: Scope.Category, siteFrom: null);
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
    }
}

/*
 * Runs CreateRecordJob for the inspection_v2 table with category scope and no site source, and
 * expects the inspection type code slot of the UID to read CAT.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class InspectionV2Tests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_inspection_v2_record()
    {
        var record = await CreateRecordJob.RunAsync(engine, 4, "inspection_v2", "inspection", "inspection_id",
            "InspectionUIDFormatOptions", "OrganisationShortCode/SiteShortCode/InspectionTypeShortCode/FiveDigitSerialNumber",
            scope: Scope.Category, siteFrom: null);
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
    }
}

/*
 * Runs CreateRecordJob for investigations with section scope, its own uid column and site and text
 * taken from mappings; the leading INV_SSC attribute is expected to come out as INV.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class InvestigationsCreationTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_investigation()
    {
        var record = await CreateRecordJob.RunAsync(engine, 5, "investigations", "investigation", "investigation_id",
            "InvestigationsUIDFormatOptions", "INV_SSC/OrganisationShortCode/SiteShortCode/CategoryShortCode/FiveDigitSerialNumber",
            uidColumn: "investigation_uid", scope: Scope.Section, siteFrom: "db_column", textFrom: "check_value");
        Assert.Equal("INV/ORG/SITE/CAT/00001", record.Uid);
    }
}

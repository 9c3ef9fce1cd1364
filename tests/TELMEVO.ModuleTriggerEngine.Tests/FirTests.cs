/*
 * Runs CreateRecordJob with the fir UID-format options and expects the organisation, site and
 * category codes joined by slashes in that order, ending in serial 00001.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class FirTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_fir_record()
    {
        var record = await CreateRecordJob.RunAsync(engine, 3, "fir", "fir", "fir_id",
            "FirUidFormatOptions", "OrganisationShortCode/SiteShortCode/CategoryShortCode/FiveDigitSerialNumber", scope: Scope.Category, siteFrom: null);
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
    }
}

/*
 * Runs CreateRecordJob for loto_devices with two links, 601 and 602; the format is joined by
 * hyphens, so the UID keeps them and LotoDevices_SSC reads LotoDevices.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LotoDevicesTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_loto_device()
    {
        var record = await CreateRecordJob.RunAsync(engine, 7, "loto_devices", "loto_devices", "loto_devices_id",
            "LotoDevicesUIDFormatOptions", "OrganisationShortCode-LotoDevices_SSC-LotoDevicesTypeShortCode-FiveDigitSerialNumber",
            scope: Scope.Category | Scope.Section, siteFrom: null, sectionKey: "SectionId", links: [601, 602]);
        Assert.Equal("ORG-LotoDevices-CAT-00001", record.Uid);
    }
}

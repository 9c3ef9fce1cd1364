/*
 * Runs CreateRecordJob for the last-minute risk assessment table with section key SectionId, and
 * expects the LMRA type code slot of the slash-joined UID to read CAT, serial 00001.
 */
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LastMinuteRiskAssessmentTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_lmra()
    {
        var record = await CreateRecordJob.RunAsync(engine, 6, "last_minute_risk_assessment", "last_minute_risk_assessment",
            "last_minute_risk_assessment_id", "LastMinuteRiskAssessmentUIDFormatOptions",
            "OrganisationShortCode/SiteShortCode/LastMinuteRiskAssessmentTypeShortCode/FiveDigitSerialNumber", textFrom: "check_value", sectionKey: "SectionId");
        Assert.Equal("ORG/SITE/CAT/00001", record.Uid);
    }
}

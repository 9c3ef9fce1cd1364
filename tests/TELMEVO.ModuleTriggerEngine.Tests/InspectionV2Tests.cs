using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class InspectionV2Tests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_an_inspection_v2_record()
    {
        var (orgId, sourceRecordId) = await CreateRecordJob.RunAsync(engine, 4, "InspectionUIDFormatOptions", "InspectionTypeShortCode");

        await using var db = engine.Db();
        var record = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, inspection_state, inspection_state_type_id FROM inspection_v2 WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("ORG/SITE/CAT/00001", "Draft", 1), (record.Uid, record.State, record.StateType));
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM inspection_v2_checks WHERE inspection_id = @Id", new { record.Id });
        Assert.Contains("Pump failure", checks);
        var (auditRows, associated) = await CreateRecordJob.TraceAsync(engine, orgId, 4, record.Id);
        Assert.Equal(1, auditRows);
        Assert.Equal([sourceRecordId], associated);
    }
}

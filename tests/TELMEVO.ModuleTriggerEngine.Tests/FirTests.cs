using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class FirTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_fir_record()
    {
        var (orgId, sourceRecordId) = await CreateRecordJob.RunAsync(engine, 3, "FirUidFormatOptions", "CategoryShortCode");

        await using var db = engine.Db();
        var record = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, fir_state, fir_state_type_id FROM fir WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("ORG/SITE/CAT/00001", "Draft", 1), (record.Uid, record.State, record.StateType));
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM fir_checks WHERE fir_id = @Id", new { record.Id });
        Assert.Contains("Pump failure", checks);
        var (auditRows, associated) = await CreateRecordJob.TraceAsync(engine, orgId, 3, record.Id);
        Assert.Equal(1, auditRows);
        Assert.Equal([sourceRecordId], associated);
    }
}

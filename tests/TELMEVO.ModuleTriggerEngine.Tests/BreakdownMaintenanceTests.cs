using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class BreakdownMaintenanceTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_creates_a_breakdown_maintenance_record()
    {
        var (orgId, sourceRecordId) = await CreateRecordJob.RunAsync(engine, 2,
            "BreakdownMaintenanceUIDFormatOptions", "BreakdownMaintenanceTypeShortCode");

        await using var db = engine.Db();
        var record = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType)>(
            "SELECT id, uid, breakdown_maintenance_state, breakdown_maintenance_state_type_id FROM breakdown_maintenance WHERE organisation_id = @orgId",
            new { orgId });
        Assert.Equal(("ORG/SITE/CAT/00001", "Draft", 1), (record.Uid, record.State, record.StateType));
        var checks = await db.QuerySingleAsync<string>(
            "SELECT checks FROM breakdown_maintenance_checks WHERE breakdown_maintenance_id = @Id", new { record.Id });
        Assert.Contains("Pump failure", checks);
        var (auditRows, associated) = await CreateRecordJob.TraceAsync(engine, orgId, 2, record.Id);
        Assert.Equal(1, auditRows);
        Assert.Equal([sourceRecordId], associated);
    }
}

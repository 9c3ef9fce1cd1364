/*
 * Runs CreateRecordJob for loto_execution with generic scope, bare sections and the category used
 * as the type, then checks the UID, the stored checks JSON and the saved category.
 */
using Dapper;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

[Collection("engine")]
public class LotoExecutionTests(EngineFixture engine)
{
    [Fact]
    public async Task Create_record_config_of_the_target_type_creates_a_loto_execution()
    {
        var record = await CreateRecordJob.RunAsync(engine, 8, "loto_execution", "loto_execution", "loto_execution_id",
            "LotoExecutionUIDFormatOptions", "LotoExecution_SSC/SiteShortCode/FiveDigitSerialNumber",
            scope: Scope.Generic, textFrom: "check_value", bareSections: true, categoryAsType: true);
        Assert.Equal("LotoExecution/SITE/00001", record.Uid);
        Assert.StartsWith("{\"Sections\":[", record.Checks);
        await using var db = engine.Db();
        // Reads the column back from the table so the test sees what was stored, not only what the
        // job reported.
        Assert.Equal(record.CategoryId, await db.ExecuteScalarAsync<int>("SELECT category_id FROM loto_execution WHERE id = @Id", new { record.Id }));
    }
}

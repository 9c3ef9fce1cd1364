/*
 * Tests the router and config repository on a fixed organisation against the shared database. Each
 * test inserts create_record configs for source module 3 and event created, then routes one event
 * through the fixture's scoped router and reads back the execution log rows for that config and
 * source record. InitializeAsync clears the organisation's configs and logs first, so rows left by
 * earlier runs do not land in these reads or in the config choice. The tests share that
 * organisation, and each routes its own source record id so their log rows stay apart.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Repositories.Interfaces;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>The router's rules that every job rests on, and the choice of active configs.</summary>
[Collection("engine")]
public class RouterTests(EngineFixture engine) : IAsyncLifetime
{
    /// <summary>
    /// Fixed so InitializeAsync can find and delete what earlier runs left.
    /// </summary>
    private const int OrgId = 990201;

    /// <summary>Deletes what an earlier run left for the organisation.</summary>
    public async Task InitializeAsync()
    {
        await using var db = engine.Db();
        // Both tables are cleared by organisation before any test of the class inserts.
        await db.ExecuteAsync(
            "DELETE FROM module_trigger_execution_logs WHERE organisation_id = @OrgId; " +
            "DELETE FROM org_module_trigger_configs WHERE organisation_id = @OrgId", new { OrgId });
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// A null source module type is stored as NULL, which the last test expects to match events of
    /// any type.
    /// </summary>
    private async Task<int> InsertConfigAsync(int targetModuleId, int status = 1, int? sourceModuleTypeId = null)
    {
        await using var db = engine.Db();
        return await db.ExecuteScalarAsync<int>(
            "INSERT INTO org_module_trigger_configs (organisation_id, name, source_module_id, trigger_event, " +
            "source_module_type_id, target_module_id, status, enable_reverse_association, action_type) " +
            "VALUES (@OrgId, 'router test', 3, 'created', @sourceModuleTypeId, @targetModuleId, @status, 0, 'create_record'); " +
            "SELECT LAST_INSERT_ID()", new { OrgId, targetModuleId, status, sourceModuleTypeId });
    }

    /// <summary>
    /// Returns the statuses in insertion order, so a test can assert both the count of rows and
    /// their sequence.
    /// </summary>
    private async Task<List<string>> RouteAndReadLogAsync(int configId, int sourceRecordId)
    {
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = OrgId, SourceModuleId = 3, SourceRecordId = sourceRecordId, TriggerEvent = "created",
            CurrentUserId = 7
        });
        await using var db = engine.Db();
        return (await db.QueryAsync<string>(
            "SELECT execution_status FROM module_trigger_execution_logs WHERE trigger_config_id = @configId AND source_record_id = @sourceRecordId ORDER BY id",
            new { configId, sourceRecordId })).ToList();
    }

    [Fact]
    public async Task Config_whose_target_module_no_service_handles_is_logged_as_failed()
    {
        // Module 99 is used as a target that no service handles.
        var configId = await InsertConfigAsync(targetModuleId: 99);
        // One failed row is expected, not an exception out of RouteAsync.
        Assert.Equal(["failed"], await RouteAndReadLogAsync(configId, 2));
    }

    [Fact]
    public async Task Event_already_executed_with_success_writes_no_second_row()
    {
        var configId = await InsertConfigAsync(targetModuleId: 99);
        await using (var db = engine.Db())
        {
            // A success row is seeded for source record 3 before routing the same event.
            await db.ExecuteAsync(
                "INSERT INTO module_trigger_execution_logs (trigger_config_id, organisation_id, source_module_id, source_record_id, " +
                "trigger_event, target_module_id, target_record_id, execution_status, executed_on, executed_by) " +
                "VALUES (@configId, @OrgId, 3, 3, 'created', 99, 1, 'success', UTC_TIMESTAMP(), 7)", new { configId, OrgId });
        }
        // Only the seeded row remains, so the router wrote nothing for the repeated event.
        Assert.Equal(["success"], await RouteAndReadLogAsync(configId, 3));
    }

    [Fact]
    public async Task Only_active_configs_of_the_event_source_type_or_of_any_type_are_chosen()
    {
        // Four configs: any type, type 5, inactive, and type 6; only the first two should come
        // back for type 5.
        var any = await InsertConfigAsync(99);
        var sameType = await InsertConfigAsync(99, sourceModuleTypeId: 5);
        await InsertConfigAsync(99, status: 0);
        await InsertConfigAsync(99, sourceModuleTypeId: 6);

        using var scope = engine.Services.CreateScope();
        // Calls the repository directly, outside routing, with source type 5.
        var configs = await scope.ServiceProvider.GetRequiredService<ITriggerConfigRepository>()
            .GetActiveConfigsAsync(OrgId, 3, "created", 5);
        // Ordered ids, since the repository's return order isn't asserted.
        Assert.Equal([any, sameType], configs.Select(c => c.Id).Order());
    }
}

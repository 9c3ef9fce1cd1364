/*
 * Tests the update_status job end to end. It seeds a tenant, a FIR in state type 1, and three
 * investigations in state type 1, two of them linked to the FIR through module_record_associations
 * (one link in each direction) and one unlinked. A status_changed config from module 3 to 5 maps
 * source state 3 to target state 3; routing a move from 1 to 3 must move just the two linked
 * investigations, write a success log per target and add two status history rows.
 */
using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>The update_status job: a FIR status change moves the Investigations linked to it.</summary>
[Collection("engine")]
public class StatusUpdateTests(EngineFixture engine)
{
    [Fact]
    public async Task Source_status_change_moves_records_linked_either_way_to_the_mapped_state()
    {
        await using var db = engine.Db();
        // No page flags are needed, since no UID is made.
        var (orgId, siteId, userId) = await Seed.TenantAsync(db);
        var now = DateTime.UtcNow;
        // The FIR starts in state type 1 with the hand-set uid FIR/1.
        var firId = await Seed.InsertAsync(db, "fir", new
        {
            organisation_id = orgId, site_id = siteId, category_id = 1, uid = "FIR/1", fir_state = "Draft", fir_state_type_id = 1,
            created_on = now, modified_on = now, created_by = userId, modified_by = userId
        });
        // One template shared by all three inserts, so every investigation starts in state type 1.
        var investigation = new
        {
            organisation_id = orgId, site_id = siteId, category_id = 1, investigation_state = "Draft", investigation_state_type_id = 1,
            created_on = now, modified_on = now, created_by = userId, modified_by = userId
        };
        int[] investigationIds = [await Seed.InsertAsync(db, "investigations", investigation), await Seed.InsertAsync(db, "investigations", investigation)];
        // This one has no link and must stay in state type 1.
        var unlinkedId = await Seed.InsertAsync(db, "investigations", investigation);
        // One link from the FIR, one from the investigation to the FIR.
        foreach (var (source, sourceId, target, targetId) in new[] { (3, firId, 5, investigationIds[0]), (5, investigationIds[1], 3, firId) })
            await Seed.InsertAsync(db, "module_record_associations", new
            {
                organisation_id = orgId, association_config_id = 1, source_module_id = source, source_record_id = sourceId,
                target_module_id = target, target_record_id = targetId, status = 1,
                created_by = userId, created_on = now, modified_by = userId, modified_on = now
            });
        // status_changed event from module 3 with an update_status action on module 5.
        var configId = await Seed.InsertAsync(db, "org_module_trigger_configs", new
        {
            organisation_id = orgId, name = "close investigations", source_module_id = 3, trigger_event = "status_changed",
            target_module_id = 5, status = 1, action_type = "update_status"
        });
        // Source state 3 maps to target state 3; the event below moves to 3, so this mapping is
        // the one that applies.
        await Seed.InsertAsync(db, "org_module_trigger_status_mappings",
            new { trigger_config_id = configId, source_state_type_id = 3, target_state_type_id = 3, status = 1 });

        // PreviousStateTypeId 1 and NewStateTypeId 3 make the move that the mapping picks up.
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = 3, SourceRecordId = firId, TriggerEvent = "status_changed",
            CurrentUserId = userId, PreviousStateTypeId = 1, NewStateTypeId = 3
        });

        var states = await db.QueryAsync<(int, int)>(
            "SELECT id, investigation_state_type_id FROM investigations WHERE organisation_id = @orgId ORDER BY id", new { orgId });
        // Ordered by id: both linked records reach 3, the unlinked one keeps 1.
        Assert.Equal([(investigationIds[0], 3), (investigationIds[1], 3), (unlinkedId, 1)], states);
        // The previous and new target state columns must record 1 and 3 for each target.
        var logs = await db.QueryAsync<(int, string, int, int)>(
            "SELECT target_record_id, execution_status, previous_target_state_type_id, new_target_state_type_id " +
            "FROM module_trigger_execution_logs WHERE trigger_config_id = @configId ORDER BY target_record_id", new { configId });
        Assert.Equal([(investigationIds[0], "success", 1, 3), (investigationIds[1], "success", 1, 3)], logs);
        // One history row per moved investigation with new state 3, counted for module 5.
        Assert.Equal(2, await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM module_record_status_history WHERE organisation_id = @orgId AND module_id = 5 AND new_state_type_id = 3", new { orgId }));
    }
}

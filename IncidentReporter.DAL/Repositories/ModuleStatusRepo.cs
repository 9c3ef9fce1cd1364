/*
 * Changes the state of one record in any module and logs the change. The module's row in
 * module_table_configs names the table, the id column and the state column to use. Those names are
 * put into the SQL, and the record is always filtered by organisation. The method returns early,
 * without a transaction, when the config is missing, when no record is found, or when the record
 * is already in the requested state and the request asks to skip. Otherwise the update and the
 * history row are committed together.
 */
using Dapper;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class ModuleStatusRepo
{
    private readonly string _connectionString;

    public ModuleStatusRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Where the module's records live comes from module_table_configs; the change is written to
    /// module_record_status_history.
    /// </summary>
    public async Task<UpdateModuleStatusResultDto> UpdateStatusAsync(int orgId, int moduleId, int recordId, UpdateModuleStatusRequestDto request)
    {
        using var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync();
        // With no config row, Dapper gives the default tuple (null, null, null), and the check
        // below catches that the same way as a blank column.
        var (table, idColumn, stateTypeColumn) = await conn.QueryFirstOrDefaultAsync<(string?, string?, string?)>(
            "SELECT records_table, records_id_column, state_type_column FROM module_table_configs WHERE module_id = @ModuleId",
            new { ModuleId = moduleId });
        if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(idColumn) || string.IsNullOrEmpty(stateTypeColumn))
            return new UpdateModuleStatusResultDto { Message = $"Module {moduleId} has no record table configured." };

        // The organisation filter is part of both the lookup and the update, so a record id from
        // another organisation is treated as not found.
        var where = $"`{idColumn}` = @RecordId AND organisation_id = @OrgId";
        // The constant 1 tells "no row" apart from "row with a NULL state". No row gives the
        // default (0, null), while a NULL state gives (1, null).
        var (found, previous) = await conn.QueryFirstOrDefaultAsync<(int, int?)>(
            $"SELECT 1, `{stateTypeColumn}` FROM `{table}` WHERE {where}", new { RecordId = recordId, OrgId = orgId });
        if (found == 0)
            return new UpdateModuleStatusResultDto { Message = $"Record {recordId} of module {moduleId} not found." };
        // When previous is NULL, this equality is false, so such a record is always updated.
        if (request.SkipWhenAlreadyInState && previous == request.NewStateTypeId)
            return new UpdateModuleStatusResultDto
            {
                Message = $"Record {recordId} is already in state type {request.NewStateTypeId}.",
                PreviousStateTypeId = previous
            };

        // Opened only after the checks above, so the early returns never hold a transaction.
        using var transaction = await conn.BeginTransactionAsync();
        await conn.ExecuteAsync(
            $@"UPDATE `{table}` SET `{stateTypeColumn}` = @NewStateTypeId, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
               WHERE {where}",
            new { request.NewStateTypeId, request.ModifiedBy, RecordId = recordId, OrgId = orgId }, transaction);
        // The history row records the state read before the update, and that value can be null.
        await conn.ExecuteAsync(
            @"INSERT INTO module_record_status_history
                (organisation_id, module_id, record_id, previous_state_type_id, new_state_type_id, trigger_name, comment, created_by, created_on)
              VALUES (@OrgId, @ModuleId, @RecordId, @Previous, @NewStateTypeId, @TriggerName, @HistoryComment, @ModifiedBy, UTC_TIMESTAMP())",
            new { OrgId = orgId, ModuleId = moduleId, RecordId = recordId, Previous = previous,
                  request.NewStateTypeId, request.TriggerName, request.HistoryComment, request.ModifiedBy }, transaction);
        // Disposing the transaction without commit rolls back, so an exception in either statement
        // leaves neither change.
        await transaction.CommitAsync();
        return new UpdateModuleStatusResultDto { Updated = true, PreviousStateTypeId = previous };
    }
}

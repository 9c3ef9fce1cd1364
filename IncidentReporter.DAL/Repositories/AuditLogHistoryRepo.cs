/*
 * Writes one audit log row per call on a connection of its own, so the write is outside any caller
 * transaction. created_on is taken from the record, not from the database clock.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories;

public class AuditLogHistoryRepo
{
    private readonly string _connectionString;

    public AuditLogHistoryRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>Old value, new value and transition are stored as JSON text.</summary>
    public async Task InsertAuditLogRecordAsync(AuditLogRecordsDbo record)
    {
        using var conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync(
            @"INSERT INTO audit_log_history
                (organisation_id, module_id, entity_id, old_value, new_value, transition_history_data, created_by, created_by_name, created_on)
              VALUES (@OrganisationId, @ModuleId, @EntityId, @OldValue, @NewValue, @TransitionHistoryData, @CreatedBy, @CreatedByName, @CreatedOn)",
            new
            {
                record.OrganisationId,
                record.ModuleId,
                record.EntityId,
                OldValue = ToJson(record.OldValue),
                NewValue = ToJson(record.NewValue),
                TransitionHistoryData = ToJson(record.TransitionHistoryData),
                record.CreatedBy,
                record.CreatedByName,
                record.CreatedOn
            });
    }

    /// <summary>
    /// A null value is stored as SQL NULL, not as the JSON text null. Anything else goes through
    /// Newtonsoft's default serialization, so an object is stored as the JSON of its properties.
    /// </summary>
    private static string? ToJson(object? value) => value == null ? null : JsonConvert.SerializeObject(value);
}

using Dapper;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>The checks an association config covers: all module-association checks, or those of the category / section 1 / check 1_2.</summary>
[Flags]
public enum Scope { Generic = 0, Category = 1, Section = 2, Check = 4 }

/// <summary>The new record, its checks JSON and its audit row's new value.</summary>
public record Created(int Id, string Uid, string Checks, string Audit, int UserId, int CategoryId);

/// <summary>
/// A create_record job run through the router from a FIR (from an Investigation into FIR): a tenant with the module's
/// UID format; a category (short code CAT) whose template has a text check 1_1, a module-association check 1_2 and a
/// user check 1_3; an association config from the new record back to the source module; and the trigger config
/// mapping site, category, the source's "Pump failure" into 1_1 and the source record (or <c>links</c>) into 1_2.
/// Asserts what every job shares: the record (site, initial state Draft, type 1), its checks, one audit row, the links.
/// </summary>
public static class CreateRecordJob
{
    private const string TemplateChecks = """
        [{"Id":"1_1","Type":"text","Value":null},{"Id":"1_2","Type":"module-association","Value":null},
        {"Id":"1_3","Type":"module-association","Check":"Assigned to","Value":null,"CheckConfiguration":{"ModuleAssociationConfiguration":{"targetModuleId":13}}}]
        """;

    /// <param name="uidFormat">UID attributes joined by their separator ("/", the default, is not stored); null: no page flags.</param>
    /// <param name="siteFrom">site_id mapping source: static_value, db_column (the event's site_id), null (none: the router falls back to the event's).</param>
    /// <param name="textFrom">1_1 from db_column (the event's title) or check_value (the source check desc).</param>
    /// <param name="sectionKey">The template's section id key (Id or SectionId).</param>
    /// <param name="bareSections">Template and source checks as bare section lists, not {"Sections":[...]}.</param>
    /// <param name="categoryAsType">Category as the config's target_module_type_id, not a category_id mapping.</param>
    /// <param name="links">Target record ids mapped into 1_2 as a static list, instead of the source record id.</param>
    /// <param name="assignTo">Maps [user] into check_value 1_3 or db_column assigned_to.</param>
    public static async Task<Created> RunAsync(EngineFixture engine, int moduleId, string table, string state, string checksIdColumn,
        string? uidKey, string? uidFormat, string uidColumn = "uid", Scope scope = Scope.Check, string? siteFrom = "static_value",
        string textFrom = "db_column", string sectionKey = "Id", bool bareSections = false, bool categoryAsType = false,
        int[]? links = null, string? assignTo = null)
    {
        var sourceModuleId = moduleId == 3 ? 5 : 3;
        await using var db = engine.Db();
        var separator = uidFormat?.First(c => !char.IsLetterOrDigit(c) && c != '_') ?? '/';
        var pageFlags = uidFormat == null ? null : $$$"""
            [{"{{{uidKey}}}":{"Attributes":["{{{uidFormat.Replace(separator.ToString(), "\",\"")}}}"]{{{(separator == '/' ? "" : $",\"Separator\":\"{separator}\"")}}}}}]
            """;
        var (orgId, siteId, userId) = await Seed.TenantAsync(db, pageFlags);
        var section = $"{{\"{sectionKey}\":1,\"Checks\":{TemplateChecks}}}";
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = moduleId, name = "Category", short_code = "CAT", status = 1,
            configuration = bareSections ? $"[{section}]" : $"{{\"Sections\":[{section}]}}"
        });
        var associationConfigId = await Seed.InsertAsync(db, "org_module_association_configs", new
        {
            organisation_id = orgId, source_module_id = moduleId, target_module_id = sourceModuleId, status = 1,
            category_id = scope.HasFlag(Scope.Category) ? categoryId : (int?)null,
            section_id = scope.HasFlag(Scope.Section) ? 1 : (int?)null,
            check_id = scope.HasFlag(Scope.Check) ? "1_2" : null
        });
        var mappings = new List<object>
        {
            new { source_type = textFrom, source_db_column = "title", source_check_id = "desc", target_type = "check_value", target_section_id = 1, target_check_id = "1_1" },
            new { source_type = links == null ? "db_column" : "static_value", source_db_column = "id", source_static_value = $"[{string.Join(",", links ?? [])}]",
                target_type = "check_value", target_section_id = 1, target_check_id = "1_2" }
        };
        if (siteFrom != null)
            mappings.Add(new { source_type = siteFrom, source_db_column = "site_id", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" });
        if (!categoryAsType)
            mappings.Add(new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" });
        if (assignTo != null)
            mappings.Add(new { source_type = "static_value", source_static_value = $"[{userId}]", target_type = assignTo, target_db_column = "assigned_to", target_section_id = 1, target_check_id = "1_3" });
        var configId = await Seed.CreateRecordConfigAsync(db, orgId, sourceModuleId, moduleId, mappings.ToArray());
        if (categoryAsType)
            await db.ExecuteAsync("UPDATE org_module_trigger_configs SET target_module_type_id = @categoryId WHERE id = @configId", new { categoryId, configId });

        var sourceRecordId = 700000 + orgId;
        var sourceChecks = """[{"Id":1,"Checks":[{"Id":"desc","Value":"Pump failure"}]}]""";
        await engine.RouteAsync(new ModuleTriggerEventDto
        {
            OrgId = orgId, SourceModuleId = sourceModuleId, SourceRecordId = sourceRecordId, TriggerEvent = "created", CurrentUserId = userId,
            SourceDbColumns = siteFrom == "static_value" ? new() { ["title"] = "Pump failure" } : new() { ["title"] = "Pump failure", ["site_id"] = siteId.ToString() },
            SourceChecksJson = bareSections ? sourceChecks : $"{{\"Sections\":{sourceChecks}}}"
        });

        var record = await db.QuerySingleAsync<(int Id, string Uid, string State, int StateType, int SiteId)>(
            $"SELECT id, {uidColumn}, {state}_state, {state}_state_type_id, site_id FROM {table} WHERE organisation_id = @orgId", new { orgId });
        Assert.Equal(("Draft", 1, siteId), (record.State, record.StateType, record.SiteId));
        var checks = await db.QuerySingleAsync<string>($"SELECT checks FROM {table}_checks WHERE {checksIdColumn} = @Id", new { record.Id });
        Assert.Contains("\"Value\":\"Pump failure\"", checks);
        var audit = await db.QuerySingleAsync<string>(
            "SELECT new_value FROM audit_log_history WHERE organisation_id = @orgId AND module_id = @moduleId AND entity_id = @Id",
            new { orgId, moduleId, record.Id });
        Assert.Contains("Pump failure", audit);
        Assert.Equal(links ?? [sourceRecordId], await db.QueryAsync<int>(
            "SELECT target_record_id FROM module_record_associations WHERE association_config_id = @associationConfigId " +
            "AND source_record_id = @Id AND status = 1 ORDER BY target_record_id", new { associationConfigId, record.Id }));
        return new Created(record.Id, record.Uid, checks, audit, userId, categoryId);
    }
}

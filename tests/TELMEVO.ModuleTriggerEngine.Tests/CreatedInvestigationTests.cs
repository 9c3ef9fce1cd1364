/*
 * Each test seeds its own tenant through SeedAsync and routes one "created" event for the seeded
 * FIR from module 3 through the shared engine fixture. It then finds the new investigation through
 * InvestigationIdAsync. SeedAsync's reverse flag adds the reverse-association settings that only
 * the back-fill test uses. The callback test briefly changes InternalApiKey on the fixture's
 * configuration. The notification test subscribes to the orchestrator topic on the fixture's nsqd
 * before it routes the event.
 */
using System.Net;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json;
using NsqSharp;
using TELMEVO.ModuleTriggerEngine.Contracts;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>
/// What follows the creation of an investigation from a FIR: the callback, the reverse back-fill and link,
/// and the initial notifications of the Investigations workflow's start state.
/// </summary>
[Collection("engine")]
public class CreatedInvestigationTests(EngineFixture engine)
{
    /// <summary>
    /// These are passed to Seed.TenantAsync as the tenant's page flags. They have the same shape
    /// that CreateRecordJob builds from a format string: an attribute list plus an explicit "/"
    /// separator.
    /// </summary>
    private const string PageFlags =
        "[{\"InvestigationsUIDFormatOptions\":{\"Attributes\":[\"INV_SSC\",\"OrganisationShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]";

    // The investigation category's checks: the investigator, the actor of the start state's second notification.
    private const string CategoryChecks =
        "{\"Sections\":[{\"SectionId\":1,\"Checks\":[{\"Id\":\"investigator\",\"Type\":\"user\",\"Value\":null,\"CheckConfiguration\":" +
        "{\"ModuleAssociationConfiguration\":{\"isActorContextIdentifier\":true,\"actorKey\":\"Investigator\"}}}]}]}";

    /// <summary>
    /// ConfigId is the seeded trigger config, the key InvestigationIdAsync uses to find the
    /// router's success log.
    /// </summary>
    private sealed record Source(int OrgId, int UserId, int FirId, int ConfigId);

    /// <summary>A tenant with a FIR record (its checks hold the reverse check) and a FIR → Investigations config.</summary>
    private async Task<Source> SeedAsync(bool reverse = false)
    {
        await using var db = engine.Db();
        var (orgId, siteId, userId) = await Seed.TenantAsync(db, PageFlags);
        var categoryId = await Seed.InsertAsync(db, "category_configurations", new
        {
            organisation_id = orgId, module_id = 5, name = "Incident", short_code = "INC", configuration = CategoryChecks, status = 1
        });
        var now = DateTime.UtcNow;
        var firId = await Seed.InsertAsync(db, "fir", new
        {
            organisation_id = orgId, site_id = siteId, category_id = 1, uid = "FIR/1", fir_state = "Draft", fir_state_type_id = 1,
            created_on = now, modified_on = now, created_by = userId, modified_by = userId
        });
        // The reverse check starts with a null Value, and the back-fill test expects the
        // investigation id to be written into it.
        await Seed.InsertAsync(db, "fir_checks", new
        {
            fir_id = firId, organisation_id = orgId, created_on = now, modified_on = now, created_by = userId, modified_by = userId,
            checks = "{\"Sections\":[{\"SectionId\":4,\"Checks\":[{\"Id\":\"investigation\",\"Type\":\"module-association\",\"Value\":null}]}]}"
        });
        // Maps site and category into columns and the seeded user into the investigator check,
        // which CategoryChecks marks as the Investigator actor. The notification test expects that
        // user in ActorContext["Investigator"].
        var configId = await Seed.CreateRecordConfigAsync(db, orgId, 3, 5,
            new { source_type = "static_value", source_static_value = siteId.ToString(), target_type = "db_column", target_db_column = "site_id" },
            new { source_type = "static_value", source_static_value = categoryId.ToString(), target_type = "db_column", target_db_column = "category_id" },
            new { source_type = "static_value", source_static_value = userId.ToString(), target_type = "check_value", target_section_id = 1, target_check_id = "investigator" });
        if (reverse)
        {
            // Points the reverse association at section 4, check investigation of the FIR's
            // checks, matching the association config inserted next. The link assertion expects
            // section 4 and that check id back.
            await db.ExecuteAsync(
                "UPDATE org_module_trigger_configs SET enable_reverse_association = 1, reverse_section_id = 4, reverse_check_id = 'investigation' WHERE id = @configId",
                new { configId });
            await Seed.InsertAsync(db, "org_module_association_configs",
                new { organisation_id = orgId, source_module_id = 3, target_module_id = 5, section_id = 4, check_id = "investigation", status = 1 });
        }
        return new Source(orgId, userId, firId, configId);
    }

    /// <summary>
    /// Unlike CreateRecordJob, this sends no source columns or checks JSON with the event.
    /// </summary>
    private Task RouteAsync(Source source, string? callbackUrl = null) => engine.RouteAsync(new ModuleTriggerEventDto
    {
        OrgId = source.OrgId, SourceModuleId = 3, SourceRecordId = source.FirId, TriggerEvent = "created",
        CurrentUserId = source.UserId, CallbackUrl = callbackUrl
    });

    /// <summary>
    /// QuerySingleAsync throws unless exactly one success log exists for the config, so each test
    /// must route its source exactly once.
    /// </summary>
    private async Task<int> InvestigationIdAsync(Source source)
    {
        await using var db = engine.Db();
        return await db.QuerySingleAsync<int>(
            "SELECT target_record_id FROM module_trigger_execution_logs WHERE trigger_config_id = @ConfigId AND execution_status = 'success'",
            new { source.ConfigId });
    }

    [Fact]
    public async Task Outcome_is_posted_to_the_callback_url_with_the_internal_key()
    {
        var source = await SeedAsync();
        // HttpListener prefixes must end with a slash, hence the trailing one.
        var url = $"http://127.0.0.1:{StandIn.FreePort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Answered while the router waits for the response.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            context.Response.Close();
            // A missing header gives null, which fails the key assertion rather than throwing
            // here.
            return (Key: context.Request.Headers["X-INTERNAL-KEY"], Payload: JsonConvert.DeserializeObject<TriggerCallbackPayloadDto>(body)!);
        });
        // The fixture's configuration is shared across the collection. The finally block resets
        // the key even if routing throws, so later tests do not send "test-key".
        engine.Configuration["InternalApiKey"] = "test-key";
        try
        {
            await RouteAsync(source, url);
        }
        finally
        {
            engine.Configuration["InternalApiKey"] = "";
        }

        // Fails with a TimeoutException if no callback reaches the listener within 10 s, instead
        // of hanging.
        var (key, payload) = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("test-key", key);
        Assert.Equal("success", payload.Status);
        Assert.Equal(source.ConfigId, payload.TriggerConfigId);
        Assert.Equal(await InvestigationIdAsync(source), payload.TargetRecordId);
        Assert.True(payload.ExecutionLogId > 0);
    }

    [Fact]
    public async Task New_record_id_is_back_filled_into_the_source_check_and_linked_to_its_source()
    {
        var source = await SeedAsync(reverse: true);
        await RouteAsync(source);

        var investigationId = await InvestigationIdAsync(source);
        await using var db = engine.Db();
        var checks = await db.QuerySingleAsync<string>("SELECT checks FROM fir_checks WHERE fir_id = @FirId", new { source.FirId });
        // Matches the raw JSON, so the id must be written as a bare number right after Type, not
        // as a quoted string.
        Assert.Contains($"\"Id\":\"investigation\",\"Type\":\"module-association\",\"Value\":{investigationId}", checks);
        var link = await db.QuerySingleAsync<(int, int, int, string)>(
            "SELECT source_record_id, target_module_id, section_id, check_id FROM module_record_associations " +
            "WHERE organisation_id = @OrgId AND source_module_id = 3 AND target_record_id = @investigationId",
            new { source.OrgId, investigationId });
        Assert.Equal((source.FirId, 5, 4, "investigation"), link);
    }

    [Fact]
    public async Task Start_state_notifications_go_to_the_orchestrator_topic()
    {
        var source = await SeedAsync();
        var messages = new List<NotificationOrchestratorRequestDto>();
        // RunContinuationsAsynchronously keeps the awaiting test code, including consumer.Stop,
        // off the consumer thread that calls TrySetResult inside the handler.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var consumer = new Consumer(engine.Configuration["Notifications:OrchestratorTopicName"]!, "test");
        // The topic may hold other tests' notifications: only this organisation's are kept.
        consumer.AddHandler(new Collector(body =>
        {
            var message = JsonConvert.DeserializeObject<NotificationOrchestratorRequestDto>(body)!;
            if (message.EntityContext?.Parameters?.GetValueOrDefault("orgId") != source.OrgId.ToString()) return;
            messages.Add(message);
            // Two notifications are expected, with templates 101 and 102; TrySetResult ignores any
            // later calls if more arrive.
            if (messages.Count == 2) done.TrySetResult();
        }));
        consumer.ConnectToNsqd(engine.Nsqd.TcpAddress);
        await RouteAsync(source);
        // Throws a TimeoutException after 30 s if fewer than two of this organisation's messages
        // arrive.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        consumer.Stop();

        var investigationId = (await InvestigationIdAsync(source)).ToString();
        Assert.All(messages, m => Assert.Equal((5, "investigation", investigationId), (m.ModuleId, m.EntityType, m.EntityContext!.Parameters!["investigationId"])));
        // Single throws unless exactly one message carries each template id. Template 101 goes
        // straight to the creating user and 102 to the Investigator dynamic actor.
        var creator = messages.Single(m => m.TemplateId == 101);
        Assert.Equal(source.UserId, creator.NotifyUserId);
        var investigator = messages.Single(m => m.TemplateId == 102);
        Assert.Equal("Investigator", investigator.NotifyDynamicActor);
        // The actor context resolves Investigator to the user that the seeded config mapped into
        // the investigator check.
        Assert.Equal([source.UserId], investigator.ActorContext!["Investigator"]);
    }
}

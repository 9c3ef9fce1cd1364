/*
 * Runs the real TriggerEventWorker, built from the program's service container, against the nsqd
 * fixture, using a separate topic per test and its matching "_DLQ" topic. One test publishes a
 * well-formed event and polls the database for its execution log row. The other two publish a body
 * that cannot succeed, either one that does not parse or one whose database connection fails, and
 * read the dead-letter envelope back from the DLQ topic. Each worker is started before its message
 * is published and stopped once the outcome has been seen.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NsqSharp;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Worker;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>The program's container and worker against the nsqd stand-in and the test database.</summary>
public class WorkerTests(NsqdFixture nsqd) : IClassFixture<NsqdFixture>
{
    /// <summary>
    /// Fixed organisation id; the routing test deletes this organisation's log and config rows
    /// before seeding, so reruns start from the same state.
    /// </summary>
    private const int OrgId = 990101;

    [Fact]
    public async Task Published_event_is_routed_and_logged_as_skipped_when_conditions_fail()
    {
        var (configuration, worker) = StartWorker("MODULE_TRIGGER_EVENTS");
        await using var db = new MySqlConnection(configuration.GetConnectionString("DBConnection"));
        await db.ExecuteAsync(
            "DELETE FROM module_trigger_execution_logs WHERE organisation_id = @OrgId; " +
            "DELETE FROM org_module_trigger_configs WHERE organisation_id = @OrgId", new { OrgId });
        // The config asks for a 1 → 2 transition on module 3, while the event below reports 3 → 4,
        // which the test expects to be logged as skipped.
        var configId = await db.ExecuteScalarAsync<int>(
            "INSERT INTO org_module_trigger_configs (organisation_id, name, source_module_id, trigger_event, " +
            "trigger_from_status_id, target_module_id, status, enable_reverse_association, action_type) " +
            "VALUES (@OrgId, 'worker test', 3, 'status_changed', '[{\"from\":[1],\"to\":[2]}]', 1, 1, 0, 'create_record'); " +
            "SELECT LAST_INSERT_ID()", new { OrgId });

        await nsqd.PublishAsync("MODULE_TRIGGER_EVENTS", JsonConvert.SerializeObject(new ModuleTriggerEventDto
        {
            OrgId = OrgId, SourceModuleId = 3, SourceRecordId = 42, TriggerEvent = "status_changed",
            CurrentUserId = 7, PreviousStateTypeId = 3, NewStateTypeId = 4
        }));

        string? status = null;
        // Polls every 200 ms for up to 150 rounds, about 30 seconds, until a log row appears for
        // this config.
        for (var i = 0; i < 150 && status == null; i++)
        {
            await Task.Delay(200);
            status = await db.QueryFirstOrDefaultAsync<string>(
                "SELECT execution_status FROM module_trigger_execution_logs WHERE organisation_id = @OrgId AND trigger_config_id = @configId",
                new { OrgId, configId });
        }
        // Stopping before the assertion stops the worker even when no status ever arrives.
        await worker.StopAsync(CancellationToken.None);
        Assert.Equal("skipped", status);
    }

    [Fact]
    public async Task Unreadable_body_ends_on_dead_letter_topic_with_its_original_body()
    {
        const string body = "this is not a trigger event";
        var envelope = await DeadLetterOfAsync("MTE_TEST_BAD_BODY", body);
        Assert.Equal(body, envelope.OriginalBody);
        Assert.Equal("MTE_TEST_BAD_BODY", envelope.SourceTopic);
        // A body that cannot be read is dead-lettered after its first attempt, not retried.
        Assert.Equal(1, envelope.Attempts);
        Assert.NotNull(envelope.ErrorType);
    }

    [Fact]
    public async Task Event_that_keeps_failing_is_requeued_until_max_attempts_then_dead_lettered()
    {
        var body = JsonConvert.SerializeObject(new ModuleTriggerEventDto { OrgId = OrgId, SourceModuleId = 3, TriggerEvent = "created" });
        // The connection string names a database that is not expected to exist, so every attempt
        // fails; with two attempts and no delay the envelope should report 2.
        var envelope = await DeadLetterOfAsync("MTE_TEST_FAILING", body, new()
        {
            ["ConnectionStrings:DBConnection"] = "Server=127.0.0.1;Port=3306;Database=mte_no_such_database;Uid=mte;Pwd=mte;",
            ["NSQ:MaxAttempts"] = "2",
            ["NSQ:BaseDelaySeconds"] = "0"
        });
        Assert.Equal(2, envelope.Attempts);
        Assert.Equal(body, envelope.OriginalBody);
    }

    /// <summary>Publishes the body to the topic of a started worker and waits for its dead-letter envelope.</summary>
    private async Task<DeadLetterEnvelopeDto> DeadLetterOfAsync(string topic, string body, Dictionary<string, string?>? settings = null)
    {
        var (_, worker) = StartWorker(topic, settings);
        await nsqd.PublishAsync(topic, body);

        // RunContinuationsAsynchronously keeps the awaiting test from continuing on the consumer's
        // handler thread.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dlqConsumer = new Consumer(topic + "_DLQ", "test");
        // TrySetResult keeps only the first delivery; later ones are ignored.
        dlqConsumer.AddHandler(new Collector(body => received.TrySetResult(body)));
        dlqConsumer.ConnectToNsqd(nsqd.TcpAddress);
        // Waits at most 60 seconds; a timeout throws and fails the test.
        var json = await received.Task.WaitAsync(TimeSpan.FromSeconds(60));
        dlqConsumer.Stop();
        await worker.StopAsync(CancellationToken.None);
        return JsonConvert.DeserializeObject<DeadLetterEnvelopeDto>(json)!;
    }

    private (IConfiguration, TriggerEventWorker) StartWorker(string topic, Dictionary<string, string?>? overrides = null)
    {
        // The NSQ addresses and topics point at the fixture; per-test settings such as the
        // database or retry limits are passed as a second dictionary.
        var (configuration, services) = EngineFixture.BuildServices(new Dictionary<string, string?>
        {
            ["NSQ:NsqdTcpAddress"] = nsqd.TcpAddress,
            ["NSQ:Topic"] = topic,
            ["NSQ:Dlq:ProducerNsqdTcpAddress"] = nsqd.TcpAddress,
            ["NSQ:Dlq:DlqTopic"] = topic + "_DLQ"
        }, overrides ?? []);
        // ActivatorUtilities fills the worker's constructor from the built container.
        var worker = ActivatorUtilities.CreateInstance<TriggerEventWorker>(services);
        // Blocks until the worker has started, so messages published next find its consumer.
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return (configuration, worker);
    }
}

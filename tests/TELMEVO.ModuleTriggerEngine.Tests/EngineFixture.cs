using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Routing.Interfaces;
using Xunit;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>
/// The program's own container (Program.ConfigureServices) against the test database, with the nsqd and
/// Workflow stand-ins (stubs/workflow/workflows.json) started on free ports.
/// </summary>
public sealed class EngineFixture : IDisposable
{
    private readonly Process _workflow;

    public EngineFixture()
    {
        var workflowPort = StandIn.FreePort();
        _workflow = StandIn.Start("workflow", "Workflow",
            $"\"{Path.Combine(StandIn.Root, "stubs", "workflow", "workflows.json")}\" --urls http://127.0.0.1:{workflowPort}", workflowPort);
        var settings = new Dictionary<string, string?>
        {
            ["Workflow:BaseUrl"] = $"http://127.0.0.1:{workflowPort}",
            ["NSQ:NsqdTcpAddress"] = Nsqd.TcpAddress,
            ["NSQ:Dlq:ProducerNsqdTcpAddress"] = Nsqd.TcpAddress
        };
        if (Environment.GetEnvironmentVariable("MTE_TEST_DB") is { Length: > 0 } testDb)
            settings["ConnectionStrings:DBConnection"] = testDb;
        Configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings)
            .Build();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, Configuration);
        Services = services.BuildServiceProvider();
    }

    public NsqdFixture Nsqd { get; } = new();
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; }

    public MySqlConnection Db() => new(Configuration.GetConnectionString("DBConnection"));

    /// <summary>Runs the event through the router in its own scope, as the worker does.</summary>
    public async Task RouteAsync(ModuleTriggerEventDto triggerEvent)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ITriggerRouter>().ExecuteAsync(Guid.NewGuid().ToString("N"), triggerEvent);
    }

    public void Dispose()
    {
        Services.Dispose();
        _workflow.Kill(entireProcessTree: true);
        _workflow.Dispose();
        Nsqd.Dispose();
    }
}

[CollectionDefinition("engine")]
public class EngineCollection : ICollectionFixture<EngineFixture>;

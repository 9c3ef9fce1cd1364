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
        (Configuration, Services) = BuildServices(new Dictionary<string, string?>
        {
            ["Workflow:BaseUrl"] = $"http://127.0.0.1:{workflowPort}",
            ["NSQ:NsqdTcpAddress"] = Nsqd.TcpAddress,
            ["NSQ:Dlq:ProducerNsqdTcpAddress"] = Nsqd.TcpAddress
        });
    }

    /// <summary>
    /// The program's container over appsettings.json, the test database (MTE_TEST_DB) and the given settings,
    /// later ones winning.
    /// </summary>
    public static (IConfiguration, ServiceProvider) BuildServices(params Dictionary<string, string?>[] settings)
    {
        var builder = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        if (Environment.GetEnvironmentVariable("MTE_TEST_DB") is { Length: > 0 } testDb)
            builder.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DBConnection"] = testDb });
        foreach (var layer in settings)
            builder.AddInMemoryCollection(layer);
        var configuration = builder.Build();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, configuration);
        return (configuration, services.BuildServiceProvider());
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

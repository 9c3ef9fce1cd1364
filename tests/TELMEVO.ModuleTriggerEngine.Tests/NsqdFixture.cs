using System.Diagnostics;
using System.Text;
using NsqSharp;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>Starts the nsqd stand-in (stubs/nsqd) as a process on free ports for the tests of a class.</summary>
public sealed class NsqdFixture : IDisposable
{
    private readonly Process _process;

    public NsqdFixture()
    {
        TcpPort = StandIn.FreePort();
        HttpPort = StandIn.FreePort();
        _process = StandIn.Start("nsqd", "nsqd", $"{TcpPort} {HttpPort}", TcpPort);
    }

    public int TcpPort { get; }
    public int HttpPort { get; }
    public string TcpAddress => $"127.0.0.1:{TcpPort}";

    public async Task PublishAsync(string topic, string body)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"http://127.0.0.1:{HttpPort}/pub?topic={topic}", new StringContent(body));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/// <summary>Finishes each message of a test's consumer and hands its body on.</summary>
public sealed class Collector(Action<string> onBody) : IHandler
{
    public void HandleMessage(Message message)
    {
        message.Finish();
        onBody(Encoding.UTF8.GetString(message.Body));
    }
}

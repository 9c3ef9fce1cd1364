using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>Starts the nsqd stand-in (stubs/nsqd) as a process on free ports for the tests of a class.</summary>
public sealed class NsqdFixture : IDisposable
{
    private readonly Process _process;

    public NsqdFixture()
    {
        TcpPort = FreePort();
        HttpPort = FreePort();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ModuleTriggerEngine.sln"))) root = Path.GetDirectoryName(root)!;
        // Built by the solution build next to this test's output configuration; otherwise built and run here.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(root, "stubs", "nsqd", "bin", configuration, "net10.0", "nsqd.dll");
        var arguments = File.Exists(dll)
            ? $"\"{dll}\" {TcpPort} {HttpPort}"
            : $"run --project \"{Path.Combine(root, "stubs", "nsqd")}\" -- {TcpPort} {HttpPort}";
        _process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false })!;

        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", TcpPort);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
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

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

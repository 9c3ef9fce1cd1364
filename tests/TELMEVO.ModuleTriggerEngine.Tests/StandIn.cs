/*
 * Starts helper programs from the stubs folder as child processes. Root is found by walking up
 * from the test binaries to the folder holding the solution file; Start runs the built dll of the
 * same build configuration if it exists, else uses dotnet run on the project, then polls the given
 * port until it accepts a TCP connection. FreePort supplies ports to pass in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TELMEVO.ModuleTriggerEngine.Tests;

/// <summary>Runs a stand-in of stubs/ (built by the solution build, else built and run here) as a process.</summary>
public static class StandIn
{
    public static string Root
    {
        get
        {
            // Walks up one directory at a time until ModuleTriggerEngine.sln is found.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ModuleTriggerEngine.sln"))) root = Path.GetDirectoryName(root)!;
            return root;
        }
    }

    /// <summary>Starts stubs/{project} with the arguments and waits until it accepts connections on the port.</summary>
    public static Process Start(string project, string assembly, string arguments, int port)
    {
        // The base directory is bin/<configuration>/<framework>, so its parent's name is the
        // configuration, e.g. Debug.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(Root, "stubs", project, "bin", configuration, "net10.0", assembly + ".dll");
        // Falls back to dotnet run, which builds the project first.
        var commandLine = File.Exists(dll)
            ? $"\"{dll}\" {arguments}"
            : $"run --project \"{Path.Combine(Root, "stubs", project)}\" -- {arguments}";
        var process = Process.Start(new ProcessStartInfo("dotnet", commandLine) { UseShellExecute = false })!;

        // Polls every 200 ms for up to 90 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                return process;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static int FreePort()
    {
        // Binding to port 0 makes the system pick an unused port, which is read and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

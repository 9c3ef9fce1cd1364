// Stand-in for the NsqSharp client library: one TCP connection speaking nsqd's V2 protocol (commands and frames).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace NsqSharp;

internal sealed class Connection : IDisposable
{
    public const int FrameResponse = 0, FrameError = 1, FrameMessage = 2;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _writeLock = new();

    private Connection(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    /// <summary>Connects to "host:port" and sends the protocol magic.</summary>
    public static Connection Open(string address)
    {
        var colon = address.LastIndexOf(':');
        var client = new TcpClient(address[..colon], int.Parse(address[(colon + 1)..])) { NoDelay = true };
        var connection = new Connection(client);
        connection._stream.Write("  V2"u8);
        return connection;
    }

    /// <summary>Writes a command line ("PUB t\n") and, when given, the size-prefixed body.</summary>
    public void Send(string command, byte[]? body = null)
    {
        var line = Encoding.ASCII.GetBytes(command);
        var buffer = new byte[line.Length + (body == null ? 0 : 4 + body.Length)];
        line.CopyTo(buffer, 0);
        if (body != null)
        {
            BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(line.Length), body.Length);
            body.CopyTo(buffer, line.Length + 4);
        }
        lock (_writeLock) _stream.Write(buffer);
    }

    public (int Type, byte[] Data) ReadFrame()
    {
        var header = new byte[8];
        _stream.ReadExactly(header);
        var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header) - 4];
        _stream.ReadExactly(data);
        return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)), data);
    }

    /// <summary>Reads the next response frame, answering heartbeats; an error frame throws.</summary>
    public string ReadResponse()
    {
        while (true)
        {
            var (type, data) = ReadFrame();
            var text = Encoding.UTF8.GetString(data);
            if (type == FrameResponse && text == "_heartbeat_") { Send("NOP\n"); continue; }
            if (type == FrameError) throw new InvalidOperationException($"nsqd error: {text}");
            return text;
        }
    }

    public void Dispose() => _client.Dispose();
}

// Stand-in for the nsqd message server. Speaks a subset of nsqd's TCP protocol (V2 magic; PUB, SUB, RDY,
// FIN, REQ, NOP; response/error/message frames) on 127.0.0.1:4150 and takes HTTP "POST /pub?topic=T"
// (body = message) on 127.0.0.1:4151. Messages live in memory only.
// Usage: dotnet run --project stubs/nsqd [-- <tcpPort> <httpPort>]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

var tcpPort = args.Length > 0 ? int.Parse(args[0]) : 4150;
var httpPort = args.Length > 1 ? int.Parse(args[1]) : 4151;
var broker = new Broker();

var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
http.Start();
var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
tcp.Start();
Console.WriteLine($"nsqd stand-in listening: TCP 127.0.0.1:{tcpPort}, HTTP 127.0.0.1:{httpPort}");

_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await http.GetContextAsync();
        var topic = context.Request.QueryString["topic"];
        var isPub = context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/pub";
        if (isPub && !string.IsNullOrEmpty(topic))
        {
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            broker.Publish(topic, body.ToArray());
        }
        context.Response.StatusCode = !isPub ? 404 : string.IsNullOrEmpty(topic) ? 400 : 200;
        context.Response.OutputStream.Write(Encoding.ASCII.GetBytes(!isPub ? "NOT_FOUND" : string.IsNullOrEmpty(topic) ? "MISSING_ARG_TOPIC" : "OK"));
        context.Response.Close();
    }
});

while (true)
{
    var client = new Client(broker, await tcp.AcceptTcpClientAsync());
    _ = Task.Run(client.Run);
}

class Msg(string id, byte[] body)
{
    public string Id { get; } = id;
    public byte[] Body { get; } = body;
    public long Timestamp { get; } = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
    public int Attempts { get; set; }
    public Client? Owner { get; set; }
}

class Channel
{
    public Queue<Msg> Ready { get; } = new();
    public List<Client> Clients { get; } = new();
    /// <summary>
    /// A message leaves this map only on FIN, REQ or its owner's disconnect. Real nsqd also
    /// requeues a message whose message timeout, 60 s by default, passes without a response.
    /// </summary>
    public Dictionary<string, Msg> InFlight { get; } = new();
}

class Topic
{
    public List<Msg> Held { get; } = new();   // kept until the first channel subscribes
    public Dictionary<string, Channel> Channels { get; } = new();
}

/// <summary>All topic and channel state, behind one lock.</summary>
class Broker
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Topic> _topics = new();
    private long _nextId;

    public void Publish(string topicName, byte[] body)
    {
        lock (_gate)
        {
            var topic = GetTopic(topicName);
            var id = (++_nextId).ToString("x16");
            if (topic.Channels.Count == 0) topic.Held.Add(new Msg(id, body));
            foreach (var channel in topic.Channels.Values)
            {
                channel.Ready.Enqueue(new Msg(id, body));
                Pump(channel);
            }
        }
    }

    public Channel Subscribe(Client client, string topicName, string channelName)
    {
        lock (_gate)
        {
            var topic = GetTopic(topicName);
            if (!topic.Channels.TryGetValue(channelName, out var channel))
            {
                topic.Channels[channelName] = channel = new Channel();
                topic.Held.ForEach(channel.Ready.Enqueue);
                topic.Held.Clear();
            }
            channel.Clients.Add(client);
            return channel;
        }
    }

    public void Ready(Client client, int count)
    {
        lock (_gate)
        {
            client.Rdy = count;
            if (client.Channel != null) Pump(client.Channel);
        }
    }

    public void Finish(Client client, string id) => Respond(client, id, null);

    public void Requeue(Client client, string id, int delayMs) => Respond(client, id, delayMs);

    public void Disconnect(Client client)
    {
        lock (_gate)
        {
            var channel = client.Channel;
            if (channel == null) return;
            channel.Clients.Remove(client);
            foreach (var msg in channel.InFlight.Values.Where(m => m.Owner == client).ToList())
            {
                channel.InFlight.Remove(msg.Id);
                channel.Ready.Enqueue(msg);
            }
            Pump(channel);
        }
    }

    private void Respond(Client client, string id, int? requeueDelayMs)
    {
        lock (_gate)
        {
            var channel = client.Channel;
            // An unknown id, or one owned by another client, is ignored here with no reply. Real
            // nsqd answers with an E_FIN_FAILED or E_REQ_FAILED error frame.
            if (channel == null || !channel.InFlight.TryGetValue(id, out var msg) || msg.Owner != client) return;
            channel.InFlight.Remove(id);
            client.InFlight--;
            if (requeueDelayMs is int delay)
            {
                // Any delay is accepted here. Real nsqd rejects a REQ timeout above its
                // max-req-timeout (one hour by default) with E_INVALID.
                Task.Delay(delay).ContinueWith(_ =>
                {
                    lock (_gate)
                    {
                        channel.Ready.Enqueue(msg);
                        Pump(channel);
                    }
                });
            }
            Pump(channel);
        }
    }

    /// <summary>Hands ready messages to subscribers that have RDY room.</summary>
    private static void Pump(Channel channel)
    {
        while (channel.Ready.Count > 0)
        {
            var client = channel.Clients.Where(c => c.InFlight < c.Rdy).MinBy(c => c.InFlight);
            if (client == null) return;
            var msg = channel.Ready.Dequeue();
            msg.Attempts++;
            msg.Owner = client;
            channel.InFlight[msg.Id] = msg;
            client.InFlight++;
            client.SendMessage(msg);
        }
    }

    private Topic GetTopic(string name)
    {
        if (!_topics.TryGetValue(name, out var topic)) _topics[name] = topic = new Topic();
        return topic;
    }
}

/// <summary>
/// This stub never sends heartbeats. Real nsqd sends a _heartbeat_ response frame every 30 s by
/// default and drops a client that leaves them unanswered.
/// </summary>
class Client(Broker broker, TcpClient tcp)
{
    private readonly NetworkStream _stream = tcp.GetStream();
    private readonly object _writeLock = new();

    public Channel? Channel { get; private set; }
    public int Rdy { get; set; }
    public int InFlight { get; set; }

    public void Run()
    {
        try
        {
            var input = new BufferedStream(_stream);
            var magic = new byte[4];
            input.ReadExactly(magic);
            if (Encoding.ASCII.GetString(magic) != "  V2")
            {
                SendFrame(1, "E_BAD_PROTOCOL"u8.ToArray());
                return;
            }
            while (ReadLine(input) is { } line)
            {
                var parts = line.Split(' ');
                switch (parts[0])
                {
                    case "PUB":
                        var size = new byte[4];
                        input.ReadExactly(size);
                        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(size)];
                        input.ReadExactly(body);
                        broker.Publish(parts[1], body);
                        SendFrame(0, "OK"u8.ToArray());
                        break;
                    case "SUB":
                        Channel = broker.Subscribe(this, parts[1], parts[2]);
                        SendFrame(0, "OK"u8.ToArray());
                        break;
                    case "RDY": broker.Ready(this, int.Parse(parts[1])); break;
                    case "FIN": broker.Finish(this, parts[1]); break;
                    case "REQ": broker.Requeue(this, parts[1], int.Parse(parts[2])); break;
                    case "NOP": break;
                    default:
                        SendFrame(1, Encoding.ASCII.GetBytes($"E_INVALID invalid command {parts[0]}"));
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or IndexOutOfRangeException or FormatException)
        {
            // A dropped connection or a malformed command ends the client.
        }
        finally
        {
            broker.Disconnect(this);
            tcp.Dispose();
        }
    }

    /// <summary>Message frame data: 8-byte timestamp (ns), 2-byte attempts, 16-byte ASCII id, body.</summary>
    public void SendMessage(Msg msg)
    {
        var data = new byte[26 + msg.Body.Length];
        BinaryPrimitives.WriteInt64BigEndian(data, msg.Timestamp);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), (ushort)msg.Attempts);
        Encoding.ASCII.GetBytes(msg.Id, data.AsSpan(10));
        msg.Body.CopyTo(data, 26);
        SendFrame(2, data);
    }

    private void SendFrame(int type, byte[] data)
    {
        var frame = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, 4 + data.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), type);
        data.CopyTo(frame, 8);
        try
        {
            lock (_writeLock) _stream.Write(frame);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The reader side notices the closed connection and requeues its messages.
        }
    }

    private static string? ReadLine(Stream input)
    {
        var line = new List<byte>();
        int b;
        while ((b = input.ReadByte()) != '\n')
        {
            if (b < 0) return null;
            line.Add((byte)b);
        }
        return Encoding.ASCII.GetString(line.ToArray());
    }
}

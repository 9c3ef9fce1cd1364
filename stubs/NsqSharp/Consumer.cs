// Stand-in for the NsqSharp client library: consumes one topic/channel from one nsqd over its TCP protocol.
using System.Buffers.Binary;
using System.Text;

namespace NsqSharp;

public interface IHandler
{
    void HandleMessage(Message message);
}

public class Message
{
    private readonly Connection _connection;

    internal Message(Connection connection, byte[] frame)
    {
        _connection = connection;
        Attempts = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(8));
        Id = Encoding.ASCII.GetString(frame, 10, 16);
        Body = frame[26..];
    }

    public string Id { get; }
    public byte[] Body { get; }
    public int Attempts { get; }
    public bool HasResponded { get; private set; }

    public void Finish()
    {
        _connection.Send($"FIN {Id}\n");
        HasResponded = true;
    }

    public void Requeue(TimeSpan delay)
    {
        _connection.Send($"REQ {Id} {(long)delay.TotalMilliseconds}\n");
        HasResponded = true;
    }
}

/// <summary>
/// Subscribes to a topic and channel and hands each message to the handler, one at a time (RDY 1).
/// Reconnects after a lost connection until stopped. A handler that throws without answering gets
/// the message requeued. Stop lets the message in hand finish first.
/// </summary>
public class Consumer
{
    private readonly string _topic;
    private readonly string _channel;
    private IHandler? _handler;
    private readonly object _sync = new();
    private volatile bool _stopped;
    private bool _handling;
    private Connection? _connection;
    private Thread? _thread;

    public Consumer(string topic, string channel)
    {
        _topic = topic;
        _channel = channel;
    }

    public void AddHandler(IHandler handler) => _handler = handler;

    /// <summary>
    /// ConnectToNsqd only starts a background thread and returns before any connection exists; that
    /// thread logs connection failures and retries them. The library connects within the call and
    /// throws when it cannot.
    /// </summary>
    public void ConnectToNsqd(string nsqdAddress)
    {
        _thread = new Thread(() => Run(nsqdAddress)) { IsBackground = true, Name = $"nsq {_topic}/{_channel}" };
        _thread.Start();
    }

    public void Stop()
    {
        _stopped = true;
        lock (_sync)
        {
            if (!_handling) _connection?.Dispose();
        }
        if (Thread.CurrentThread != _thread) _thread?.Join();
    }

    private void Run(string address)
    {
        while (!_stopped)
        {
            try
            {
                using var connection = _connection = Connection.Open(address);
                if (_stopped) return;
                connection.Send($"SUB {_topic} {_channel}\n");
                connection.ReadResponse();
                connection.Send("RDY 1\n");
                while (true)
                {
                    var (type, data) = connection.ReadFrame();
                    if (type == Connection.FrameMessage)
                    {
                        lock (_sync)
                        {
                            if (_stopped) return;
                            _handling = true;
                        }
                        Handle(new Message(connection, data));
                        lock (_sync)
                        {
                            _handling = false;
                            if (_stopped) return;
                        }
                    }
                    else if (type == Connection.FrameError) Console.Error.WriteLine($"nsqd error: {Encoding.UTF8.GetString(data)}");
                    else if (Encoding.UTF8.GetString(data) == "_heartbeat_") connection.Send("NOP\n");
                }
            }
            catch (Exception ex) when (!_stopped)
            {
                Console.Error.WriteLine($"NSQ consumer {_topic}/{_channel} on {address}: {ex.Message}; reconnecting");
                Thread.Sleep(1000);
            }
            catch
            {
                return;
            }
        }
    }

    private void Handle(Message message)
    {
        try
        {
            // A handler that returns without calling Finish or Requeue leaves the message in
            // flight here. The library's consumer finishes such a message automatically unless
            // auto-response is disabled.
            _handler?.HandleMessage(message);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"NSQ handler failed for message {message.Id}: {ex.Message}");
            if (!message.HasResponded) message.Requeue(TimeSpan.FromSeconds(Math.Min(message.Attempts, 60)));
        }
    }
}

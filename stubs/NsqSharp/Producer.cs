// Stand-in for the NsqSharp client library (no registry serves it): publishes over nsqd's TCP protocol.
using System.Text;

namespace NsqSharp;

public class Producer
{
    private readonly string _nsqdAddress;
    private readonly object _lock = new();
    private Connection? _connection;

    public Producer(string nsqdAddress)
    {
        _nsqdAddress = nsqdAddress;
    }

    public void Publish(string topic, string message) => Publish(topic, Encoding.UTF8.GetBytes(message));

    /// <summary>Sends PUB and waits for nsqd's OK; the connection is opened on first use and reopened once if nsqd closed it.</summary>
    public void Publish(string topic, byte[] message)
    {
        lock (_lock)
        {
            try
            {
                PublishOnce(topic, message);
            }
            catch (IOException)
            {
                PublishOnce(topic, message);
            }
        }
    }

    private void PublishOnce(string topic, byte[] message)
    {
        try
        {
            _connection ??= Connection.Open(_nsqdAddress);
            _connection.Send($"PUB {topic}\n", message);
            _connection.ReadResponse();
        }
        catch
        {
            _connection?.Dispose();
            _connection = null;
            throw;
        }
    }
}

// Stand-in for the NsqSharp client library (no registry serves it): publishes over nsqd's TCP protocol.
namespace NsqSharp;

public class Producer
{
    public Producer(string nsqdAddress)
    {
    }

    public void Publish(string topic, string message) => throw new NotImplementedException();

    public void Publish(string topic, byte[] message) => throw new NotImplementedException();
}

/*
 * Serializes dead-letter envelopes to UTF-8 JSON and publishes them to the configured dead-letter
 * topic through one producer created from options. Publishing is synchronous and the cancellation
 * token is never consulted. Errors are thrown by PublishAsync itself rather than carried by the
 * returned task.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NsqSharp;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Publishing.Interfaces;
using TELMEVO.ModuleTriggerEngine.Worker;
using System.Text;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public class NsqDlqPublisher : INsqDlqPublisher
    {
        private readonly NsqOptions _options;
        private readonly Producer _producer;

        public NsqDlqPublisher(IOptions<NsqOptions> options)
        {
            _options = options.Value;
            _producer = new Producer(_options.Dlq.ProducerNsqdTcpAddress);
        }

        public Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default)
        {
            var json = JsonConvert.SerializeObject(envelope);
            var bytes = Encoding.UTF8.GetBytes(json);
            _producer.Publish(_options.Dlq.DlqTopic, bytes);
            return Task.CompletedTask;
        }
    }
}

/*
 * Runs the NSQ consumer for trigger events. ExecuteAsync connects and returns, after which the
 * consumer calls HandleMessage for each message. Each message is deserialised and passed to a
 * scoped ITriggerRouter, then finished. A failure is requeued with backoff only when the body was
 * readable, the exception is not a PermanentTriggerException, and attempts remain. Every other
 * failure is wrapped with the raw body and sent to the dead-letter publisher, then finished.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NsqSharp;
using Serilog;
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Exceptions;
using TELMEVO.ModuleTriggerEngine.Policies;
using TELMEVO.ModuleTriggerEngine.Publishing.Interfaces;
using TELMEVO.ModuleTriggerEngine.Routing.Interfaces;

namespace TELMEVO.ModuleTriggerEngine.Worker
{
    /// <summary>
    /// Consumes trigger events from NSQ and routes each in its own DI scope. Failures are requeued
    /// with exponential backoff; unreadable bodies, permanent failures and messages out of attempts
    /// go to the dead-letter topic.
    /// </summary>
    public class TriggerEventWorker : BackgroundService, IHandler
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly INsqDlqPublisher _dlqPublisher;
        private readonly ILogger _logger;
        private readonly NsqOptions _options;
        /// <summary>
        /// Null until ExecuteAsync runs.
        /// </summary>
        private Consumer? _consumer;

        public TriggerEventWorker(
            IServiceScopeFactory scopeFactory,
            IOptions<NsqOptions> options,
            INsqDlqPublisher dlqPublisher,
            ILogger logger)
        {
            _scopeFactory = scopeFactory;
            _dlqPublisher = dlqPublisher;
            _logger = logger;
            _options = options.Value;
        }

        /// <summary>
        /// Returns a completed task at once, so host start-up is not held up; work then arrives
        /// through HandleMessage.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _consumer = new Consumer(_options.Topic, _options.Channel);
            _consumer.AddHandler(this);
            _consumer.ConnectToNsqd(_options.NsqdTcpAddress);
            _logger.Information("Consuming {Topic}/{Channel} from nsqd {Address}",
                _options.Topic, _options.Channel, _options.NsqdTcpAddress);
            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Null-safe in case the host stops before ExecuteAsync has created the consumer.
            _consumer?.Stop();
            return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// IHandler is synchronous, so the async handler is waited on here, blocking the consumer's
        /// calling thread.
        /// </summary>
        public void HandleMessage(Message message) => HandleAsync(message).GetAwaiter().GetResult();

        private async Task HandleAsync(Message message)
        {
            // Decoded outside the try so the dead-letter path can always include the raw body.
            var body = Encoding.UTF8.GetString(message.Body);
            // Declared before the try so the exception filter can check whether deserialisation
            // succeeded.
            ModuleTriggerEventDto? triggerEvent = null;
            try
            {
                // A body of "null" deserialises to null; throwing turns it into the same
                // dead-letter case as malformed JSON.
                triggerEvent = JsonConvert.DeserializeObject<ModuleTriggerEventDto>(body)
                    ?? throw new JsonSerializationException("Message body holds no trigger event.");

                // A new scope per message, disposed when the try block exits, so scoped
                // repositories and contexts are not shared between messages.
                using var scope = _scopeFactory.CreateScope();
                var router = scope.ServiceProvider.GetRequiredService<ITriggerRouter>();
                await router.ExecuteAsync(message.Id, triggerEvent).ConfigureAwait(false);
                // Finished only after the router returns; an exception before this point means the
                // message is not acknowledged here.
                message.Finish();
            }
            // A null event here means the body could not be read, which no retry mends.
            catch (Exception ex) when (triggerEvent != null && ex is not PermanentTriggerException
                                       && message.Attempts < _options.MaxAttempts)
            {
                // The delay grows with message.Attempts, capped by MaxDelaySeconds. With
                // MaxAttempts 5, attempts 1 to 4 come here, and attempt 5 falls to the dead-letter
                // branch.
                var delay = NsqEventRetryPolicy.ExponentialBackoff(
                    message.Attempts, _options.BaseDelaySeconds, _options.MaxDelaySeconds);
                _logger.Warning(ex, "Message {MessageId} failed on attempt {Attempts}; requeued in {Delay}",
                    message.Id, message.Attempts, delay);
                message.Requeue(delay);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Message {MessageId} failed for good after {Attempts} attempt(s); dead-lettered",
                    message.Id, message.Attempts);
                // If publishing throws, the exception leaves HandleMessage before Finish below
                // runs.
                await _dlqPublisher.PublishAsync(new DeadLetterEnvelopeDto
                {
                    SourceTopic = _options.Topic,
                    SourceChannel = _options.Channel,
                    FailedAtUtc = DateTime.UtcNow,
                    Attempts = message.Attempts,
                    ErrorType = ex.GetType().FullName,
                    ErrorMessage = ex.Message,
                    StackTrace = ex.StackTrace,
                    OriginalBody = body
                }).ConfigureAwait(false);
                // Finished rather than requeued, so nsqd does not deliver the message again.
                message.Finish();
            }
        }
    }
}

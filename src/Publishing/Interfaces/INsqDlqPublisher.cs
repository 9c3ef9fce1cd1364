/*
 * Publishes one dead-letter envelope asynchronously, with an optional cancellation token that
 * defaults to none.
 */
using NsqSharp;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TELMEVO.ModuleTriggerEngine.Contracts;

namespace TELMEVO.ModuleTriggerEngine.Publishing.Interfaces
{
    public interface INsqDlqPublisher
    {
        Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default);
    }
}

/*
 * Records a message that failed processing: where it came from, when it failed, how many attempts
 * were made, the exception details, and the original body as a string.
 */
using System;

namespace TELMEVO.ModuleTriggerEngine.Contracts
{
    public class DeadLetterEnvelopeDto
    {
        public string? SourceTopic { get; init; }

        public string? SourceChannel { get; init; }

        public DateTime FailedAtUtc { get; init; }

        public int Attempts { get; init; }

        public string? ErrorType { get; init; }

        public string? ErrorMessage { get; init; }

        public string? StackTrace { get; init; }

        public string? OriginalBody { get; init; }
    }
}

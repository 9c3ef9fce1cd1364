/*
 * Carries one record's event details and the notification rules to send for it, as consumed by
 * InitialNotificationPublisher.
 */
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public sealed class InitialNotificationBatch
    {
        public required string EntityType { get; init; }
        public string EventType { get; init; }
        public required int OrgId { get; init; }
        public required int ModuleId { get; init; }
        public required int RecordId { get; init; }
        public required int CreatedByUserId { get; init; }
        public required Dictionary<string, string> Parameters { get; init; }
        /// <summary>
        /// Keys are matched case-insensitively against each notification's DynamicActorKey, and
        /// every key maps to candidate user ids.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; init; }
        public List<WorkflowTransitionNotificationDto> Notifications { get; init; }
    }
}

/*
 * Turns a batch of notification rules into orchestrator requests and publishes each one as JSON to
 * an NSQ topic. The producer is built once in the constructor, so a missing address setting fails
 * construction. PublishAsync reads the enable switch and the topic on every call. It then asks
 * CreateRequest for each notification's request, logging and skipping null results. A failed
 * publish is logged without stopping the remaining notifications, and the method finishes
 * synchronously before returning a completed task.
 */
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NsqSharp;
using Serilog;
using System.Linq;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public sealed class InitialNotificationPublisher : IInitialNotificationPublisher
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly Producer _producer;

        public InitialNotificationPublisher(ILogger logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

            // This reuses the dead-letter queue's nsqd address setting. The constructor throws
            // InvalidOperationException when the setting is absent.
            var producerAddress = configuration["NSQ:Dlq:ProducerNsqdTcpAddress"]
                ?? throw new InvalidOperationException("NSQ producer address is not configured.");

            _producer = new Producer(producerAddress);
        }

        public Task PublishAsync(InitialNotificationBatch batch)
        {
            // A null or empty list returns before any configuration is read or anything is logged.
            if (batch.Notifications == null || batch.Notifications.Count == 0)
                return Task.CompletedTask;

            // A missing setting counts as enabled, so only an explicit false stops sending.
            var isEnabled = _configuration.GetValue<bool?>("Notifications:SenderEnabled") ?? true;
            if (!isEnabled)
            {
                _logger.Information(
                    "Initial notifications are disabled for {EntityType} {RecordId}",
                    batch.EntityType,
                    batch.RecordId);
                return Task.CompletedTask;
            }

            var topic = _configuration["Notifications:OrchestratorTopicName"];
            // A missing topic logs one error and drops the whole batch, with no retry.
            if (string.IsNullOrWhiteSpace(topic))
            {
                _logger.Error(
                    "Notification topic is missing for {EntityType} {RecordId}",
                    batch.EntityType,
                    batch.RecordId);
                return Task.CompletedTask;
            }

            foreach (var notification in batch.Notifications)
            {
                var request = CreateRequest(batch, notification);
                if (request is null)
                {
                    // Tells apart the two reasons CreateRequest returns null: a dynamic actor with
                    // no users in ActorContext, or a static rule with neither a user nor a role.
                    if (!string.IsNullOrWhiteSpace(notification.DynamicActorKey))
                    {
                        _logger.Warning(
                            "Skipping dynamic actor notification without target users for {EntityType} {RecordId}, template {TemplateId}, actor {ActorKey}",
                            batch.EntityType,
                            batch.RecordId,
                            notification.TemplateId,
                            notification.DynamicActorKey);
                        continue;
                    }

                    _logger.Warning(
                        "Skipping notification without a supported recipient for {EntityType} {RecordId}, template {TemplateId}",
                        batch.EntityType,
                        batch.RecordId,
                        notification.TemplateId);
                    continue;
                }

                try
                {
                    var message = JsonConvert.SerializeObject(request);
                    _producer.Publish(topic, message);

                    _logger.Information(
                        "Submitted initial notification for {EntityType} {RecordId}, template {TemplateId}",
                        batch.EntityType,
                        batch.RecordId,
                        notification.TemplateId);
                }
                catch (Exception ex)
                {
                    // Each failure is caught per notification, so the loop continues and the
                    // failed message is not retried.
                    _logger.Error(
                        ex,
                        "Initial notification failed for {EntityType} {RecordId}, template {TemplateId}",
                        batch.EntityType,
                        batch.RecordId,
                        notification.TemplateId);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Dynamic rules send the actor key plus the matched user ids, with no user or role. Static
        /// rules send a user and/or a role. For example, a static rule with no NotifyUserId,
        /// StaticActorKey "creator" and CreatedByUserId 42 gets NotifyUserId 42, plus the rule's
        /// own NotifyRoleId. A null return means there is no recipient.
        /// </summary>
        internal static NotificationOrchestratorRequestDto CreateRequest(
            InitialNotificationBatch batch,
            WorkflowTransitionNotificationDto notification)
        {
            var isDynamicActor = !string.IsNullOrWhiteSpace(notification.DynamicActorKey);
            var actorUsers = GetDynamicActorUsers(batch, notification, isDynamicActor);
            if (isDynamicActor && actorUsers == null)
                return null;

            var notifyUserId = GetNotifyUserId(batch, notification, isDynamicActor);
            var notifyRoleId = isDynamicActor ? null : notification.NotifyRoleId;
            // A dynamic rule that reaches this point already has users. A static rule needs at
            // least a user or a role.
            if (!notifyUserId.HasValue && !notifyRoleId.HasValue && !isDynamicActor)
                return null;

            return new NotificationOrchestratorRequestDto
            {
                TemplateId = notification.TemplateId,
                EntityType = batch.EntityType,
                EventType = batch.EventType,
                ModuleId = batch.ModuleId,
                NotifyUserId = notifyUserId,
                NotifyRoleId = notifyRoleId,
                NotifyDynamicActor = isDynamicActor ? notification.DynamicActorKey : null,
                ActorContext = BuildActorContext(notification, actorUsers),
                EntityContext = new EntityContextDto
                {
                    Parameters = batch.Parameters
                }
            };
        }

        private static List<int> GetDynamicActorUsers(
            InitialNotificationBatch batch,
            WorkflowTransitionNotificationDto notification,
            bool isDynamicActor)
        {
            if (!isDynamicActor)
                return null;

            // Key matching ignores case, so entries under "Approver" and "approver" merge. Null
            // lists are skipped, ids at or below zero are dropped, and duplicates are removed. For
            // example, {"Approver":[5,0,5],"approver":[7]} with key "APPROVER" gives 5 and 7.
            var actorUsers = batch.ActorContext?
                .Where(actor => string.Equals(actor.Key, notification.DynamicActorKey, StringComparison.OrdinalIgnoreCase))
                .SelectMany(actor => actor.Value ?? new List<int>())
                .Where(userId => userId > 0)
                .Distinct()
                .ToList() ?? new List<int>();

            // An empty result becomes null, which CreateRequest treats as having no recipients.
            return actorUsers.Count == 0 ? null : actorUsers;
        }

        private static int? GetNotifyUserId(
            InitialNotificationBatch batch,
            WorkflowTransitionNotificationDto notification,
            bool isDynamicActor)
        {
            // For static rules, an explicit NotifyUserId takes precedence over StaticActorKey.
            // "Creator" is compared ignoring case, and any other key gives no user.
            if (!isDynamicActor && notification.NotifyUserId.HasValue)
                return notification.NotifyUserId;

            if (isDynamicActor)
                return null;

            return string.Equals(notification.StaticActorKey, "Creator", StringComparison.OrdinalIgnoreCase)
                ? batch.CreatedByUserId
                : null;
        }

        private static Dictionary<string, List<int>> BuildActorContext(
            WorkflowTransitionNotificationDto notification,
            List<int> actorUsers)
        {
            // The key uses the notification's own DynamicActorKey spelling, even when the batch's
            // ActorContext used different casing.
            return actorUsers == null
                ? null
                : new Dictionary<string, List<int>>
                {
                    [notification.DynamicActorKey] = actorUsers
                };
        }
    }
}

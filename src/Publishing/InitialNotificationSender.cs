/*
 * Loads the organisation's shared notification context, lets the caller build a batch from it, and
 * hands that batch to the publisher. The factory runs only after the load completes.
 */
using TELMEVO.ModuleTriggerEngine.Helpers;
using TELMEVO.ModuleTriggerEngine.Publishing;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public sealed class InitialNotificationSender : IInitialNotificationSender
    {
        private readonly IInitialNotificationContextHelper _contextHelper;
        private readonly IInitialNotificationPublisher _publisher;

        public InitialNotificationSender(
            IInitialNotificationContextHelper contextHelper,
            IInitialNotificationPublisher publisher)
        {
            _contextHelper = contextHelper;
            _publisher = publisher;
        }

        public async Task SendAsync(
            int orgId,
            Func<InitialNotificationCommonContext, InitialNotificationBatch> batchFactory)
        {
            var commonContext = await _contextHelper.LoadAsync(orgId).ConfigureAwait(false);
            // An exception from the load or from batchFactory propagates to the caller, and
            // nothing is published.
            await _publisher.PublishAsync(batchFactory(commonContext)).ConfigureAwait(false);
        }
    }
}

/*
 * Publishes one prepared batch of initial notifications asynchronously, so the caller must build
 * the whole batch before calling PublishAsync.
 */
using NsqSharp;
using TELMEVO.ModuleTriggerEngine.Publishing.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public interface IInitialNotificationPublisher
    {
        Task PublishAsync(InitialNotificationBatch batch);
    }

}

/*
 * Sends initial notifications for an org, with the caller supplying a factory that turns the
 * common context into the batch to send.
 */
using IncidentReporter.DAL;
using Microsoft.EntityFrameworkCore;
using TELMEVO.ModuleTriggerEngine.Helpers;
using System;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Publishing
{
    public interface IInitialNotificationSender
    {
        Task SendAsync(int orgId, Func<InitialNotificationCommonContext, InitialNotificationBatch> batchFactory);
    }
}

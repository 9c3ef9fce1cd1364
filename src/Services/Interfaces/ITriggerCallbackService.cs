/*
 * Sends a trigger callback payload to a URL given by the caller and returns a plain Task with no
 * result value.
 */
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Services.Interfaces
{
    public interface ITriggerCallbackService
    {
        Task NotifyAsync(string callbackUrl, TriggerCallbackPayloadDto payload);
    }
}

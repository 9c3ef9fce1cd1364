/*
 * Handles one incoming module trigger event asynchronously, together with the id of the message
 * that carried it.
 */
using Microsoft.EntityFrameworkCore;
using Dapper;
using MySqlConnector;
using System.Net.Http.Json;
using TELMEVO.ModuleTriggerEngine.Contracts;

namespace TELMEVO.ModuleTriggerEngine.Routing.Interfaces
{
    public interface ITriggerRouter
    {
        Task ExecuteAsync(string messageId, ModuleTriggerEventDto triggerEvent);
    }
}

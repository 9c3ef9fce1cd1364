/*
 * Runs the status-update action of one trigger config for one incoming event, taking the source
 * message id, the same kind of key that AlreadyUpdatedStatusAsync in the execution log repository
 * accepts.
 */
using Microsoft.EntityFrameworkCore;
using Dapper;
using MySqlConnector;
using System.Net.Http.Json;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Contracts;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Services.Interfaces
{
    public interface IStatusUpdateActionExecutor
    {
        Task ExecuteAsync(string messageId, TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent);
    }
}

/*
 * Checks a trigger config's conditions against an incoming event, and resolves field mappings from
 * that event into a string-to-string dictionary, both synchronously.
 */
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using TELMEVO.ModuleTriggerEngine.Contracts;
using System.Collections.Generic;
using System.Text.Json;

namespace TELMEVO.ModuleTriggerEngine.Services.Interfaces
{
    public interface ITriggerEvaluationService
    {
        bool EvaluateConditions(TriggerConfigEntity config, ModuleTriggerEventDto triggerEvent);
        Dictionary<string, string> ResolveFieldMappings(
            List<TriggerFieldMappingEntity> mappings,
            ModuleTriggerEventDto triggerEvent);
    }
}

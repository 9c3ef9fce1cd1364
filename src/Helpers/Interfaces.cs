/*
 * Contracts for trigger helpers. One copies resolved field values onto any reference-type object,
 * one builds target check JSON from a target config JSON and resolved fields, and one loads a
 * notification context per organisation.
 */
using TELMEVO.ModuleTriggerEngine.Contracts;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public interface IDboMappingHelper
    {
        void MapResolvedFieldsToDbo<T>(
            T dbo,
            Dictionary<string, string> resolvedFields) where T : class;
    }

    public interface ICheckMappingHelper
    {
        string ResolveTargetChecksJson(
            string targetConfigJson,
            Dictionary<string, string> resolvedFields);
    }

    public interface IInitialNotificationContextHelper
    {
        Task<InitialNotificationCommonContext> LoadAsync(int orgId);
    }
}

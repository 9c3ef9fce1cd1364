/*
 * Yields a module's initial workflow state for an org, either by plain lookup or by initialising
 * it with the acting user, role ids and named dimension lists.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public interface IWorkflowHelper
    {
        Task<InitialWorkflowStateResult> GetInitialWorkflowStateAsync(int orgId, int moduleId);
        Task<InitialWorkflowStateResult> InitializeWorkflowStateAsync(int orgId, int moduleId, int userId, List<int> userRoles, Dictionary<string, List<string>> dimensions);
    }
}

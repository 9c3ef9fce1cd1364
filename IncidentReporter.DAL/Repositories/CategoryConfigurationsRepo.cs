using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Repositories;

public class CategoryConfigurationsRepo
{
    public CategoryConfigurationsRepo(string connectionString)
    {
    }
    public Task<CategoryConfigurationsDbo?> GetCategoryConfigurationByIdAsync(int orgId, int moduleId, int categoryId) => throw new NotImplementedException();
}

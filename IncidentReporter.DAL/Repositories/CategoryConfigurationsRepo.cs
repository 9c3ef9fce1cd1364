/*
 * Loads one active category configuration on a connection opened for the call.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class CategoryConfigurationsRepo
{
    private readonly string _connectionString;

    public CategoryConfigurationsRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<CategoryConfigurationsDbo?> GetCategoryConfigurationByIdAsync(int orgId, int moduleId, int categoryId)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Returns null when the id is missing or inactive, or belongs to another organisation or
        // module. The aliases map the columns onto the DBO's properties.
        return await conn.QueryFirstOrDefaultAsync<CategoryConfigurationsDbo>(
            @"SELECT id AS Id, name AS Name, short_code AS ShortCode, configuration AS Configuration
              FROM category_configurations
              WHERE id = @CategoryId AND organisation_id = @OrgId AND module_id = @ModuleId AND status = 1",
            new { OrgId = orgId, ModuleId = moduleId, CategoryId = categoryId });
    }
}

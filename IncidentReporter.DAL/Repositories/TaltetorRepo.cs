/*
 * Passes module-id lookups by name through to a private OsmoguardRepo built from the same
 * connection string.
 */
namespace IncidentReporter.DAL.Repositories;

/// <summary>Same module lookup as OsmoguardRepo.</summary>
public class TaltetorRepo
{
    private readonly OsmoguardRepo _modules;

    public TaltetorRepo(string connectionString)
    {
        _modules = new OsmoguardRepo(connectionString);
    }

    public int GetAcmModuleIdByModuleName(string moduleName) => _modules.GetAcmModuleIdByModuleName(moduleName);
}

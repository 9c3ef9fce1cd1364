/*
 * Names a module's checks table, its id column and its checks column.
 */
namespace IncidentReporter.DAL.Models;

public class ModuleTableConfigDbo
{
    public string? ChecksTable { get; set; }
    public string? ChecksIdColumn { get; set; }
    public string? ChecksJsonColumn { get; set; }
}

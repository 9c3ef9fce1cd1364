/*
 * Points at one record in another module by module id and record id.
 */
namespace IncidentReporter.DAL.Models;

public class ModuleAssociationLinkDto
{
    public int TargetModuleId { get; set; }
    public int TargetRecordId { get; set; }
}

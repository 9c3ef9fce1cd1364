namespace IncidentReporter.DAL.Models;

/// <summary>
/// An organisation's association setting from a source module to a target module, with optional
/// category, section and check ids.
/// </summary>
public class OrgModuleAssociationConfigDbo
{
    public int Id { get; set; }
    public int OrganisationId { get; set; }
    public int SourceModuleId { get; set; }
    public int TargetModuleId { get; set; }
    public int? CategoryId { get; set; }
    public int? SectionId { get; set; }
    public string? CheckId { get; set; }
}

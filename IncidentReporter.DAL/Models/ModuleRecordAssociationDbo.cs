namespace IncidentReporter.DAL.Models;

/// <summary>
/// Links one source-module record to one target-module record under an association config,
/// optionally at a section and check, with creator and modifier ids.
/// </summary>
public class ModuleRecordAssociationDbo
{
    public int OrganisationId { get; set; }
    public int AssociationConfigId { get; set; }
    public int SourceModuleId { get; set; }
    public int SourceRecordId { get; set; }
    public int TargetModuleId { get; set; }
    public int TargetRecordId { get; set; }
    public int? SectionId { get; set; }
    public string? CheckId { get; set; }
    public int CreatedBy { get; set; }
    public int ModifiedBy { get; set; }
}

namespace IncidentReporter.DAL.Models;

public static class ConstantsDBO
{
    public static readonly string[] ExpectedDueDateKeys = [];
    public static readonly string[] DepartmentCheckLabels = [];
    public static readonly string[] SectionCheckLabels = [];
    public static readonly string[] AssignedToUserCheckLabels = [];
    public static readonly string[] AssignedToSectionInchargeCheckLabels = [];
    public static readonly string[] AssignedToDsoCheckLabels = [];
    public static readonly string[] AssignedToAsoCheckLabels = [];
}

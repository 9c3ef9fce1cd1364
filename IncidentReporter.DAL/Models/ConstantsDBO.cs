/*
 * For each field read from a checks list, holds every label spelling that counts as that field; a
 * check matches when its label equals any entry of the array.
 */
namespace IncidentReporter.DAL.Models;

/// <summary>
/// Check labels ("Check" of a checks JSON entry) read by name, compared case-insensitively.
/// </summary>
public static class ConstantsDBO
{
    public static readonly string[] ExpectedDueDateKeys = ["Expected Due Date", "Due Date", "Target Date", "Target Completion Date"];
    public static readonly string[] DepartmentCheckLabels = ["Department", "Department Name"];
    public static readonly string[] SectionCheckLabels = ["Section", "Section Name"];
    public static readonly string[] AssignedToUserCheckLabels = ["Assigned To", "Assigned To User", "Assignee"];
    /// <summary>
    /// No label appears in two arrays, even ignoring case, so a check matches at most one field; a
    /// new entry should keep that true.
    /// </summary>
    public static readonly string[] AssignedToSectionInchargeCheckLabels = ["Assigned To Section Incharge", "Section Incharge", "Section In-charge"];
    public static readonly string[] AssignedToDsoCheckLabels = ["Assigned To DSO", "DSO", "Department Safety Officer"];
    public static readonly string[] AssignedToAsoCheckLabels = ["Assigned To ASO", "ASO", "Area Safety Officer"];
}

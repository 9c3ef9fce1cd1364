/*
 * A category's id, name and short code, with its configuration held as one string.
 */
namespace IncidentReporter.DAL.Models;

public class CategoryConfigurationsDbo
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ShortCode { get; set; }
    public string? Configuration { get; set; }
}

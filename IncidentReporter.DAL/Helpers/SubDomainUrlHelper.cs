using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Helpers;

public static class SubDomainUrlHelper
{
    public static string Apply(string url, string subdomain, Dictionary<string, string> patterns) => throw new NotImplementedException();
    public static Dictionary<string, string> ParseHostPatterns(string raw) => throw new NotImplementedException();
}

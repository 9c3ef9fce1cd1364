using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Helpers;

public static class TimeConverter
{
    public static DateTime UtcTime(DateTime local, string timeZoneId) => throw new NotImplementedException();
}

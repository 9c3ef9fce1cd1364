namespace IncidentReporter.DAL.Helpers;

public static class TimeConverter
{
    /// <summary>
    /// Wall-clock time in the zone to UTC; a missing or unknown zone id means the time is already UTC.
    /// </summary>
    public static DateTime UtcTime(DateTime local, string timeZoneId)
    {
        if (!string.IsNullOrWhiteSpace(timeZoneId) && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var zone))
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone);
        return DateTime.SpecifyKind(local, DateTimeKind.Utc);
    }
}

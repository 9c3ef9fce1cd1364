using MySql.Data.MySqlClient;

namespace TELMEVO.ModuleTriggerEngine.Helpers;

/// <summary>
/// Ensures MySQL connection strings default to utf8mb4 so emoji and other
/// 4-byte characters persist correctly on the legacy schema.
/// </summary>
public static class ConnectionStringHelper
{
    private const string Utf8Mb4 = "utf8mb4";

    public static string EnsureUtf8CharacterSet(string connectionString)
    {
        // Blank strings pass through unchanged, with no charset added.
        if (string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        MySqlConnectionStringBuilder builder;
        try
        {
            builder = new MySqlConnectionStringBuilder(connectionString);
        }
        catch (ArgumentException)
        {
            // Let callers surface the malformed string.
            return connectionString;
        }

        // Any utf8 variant, including the 3-byte "utf8", is left alone; only a missing or non-utf8
        // charset is replaced.
        if (IsUtf8(builder.CharacterSet))
            return connectionString;

        builder.CharacterSet = Utf8Mb4;
        // The rebuilt string may reorder or normalise keys compared with the input.
        return builder.ConnectionString;
    }

    private static bool IsUtf8(string characterSet) =>
        !string.IsNullOrWhiteSpace(characterSet) &&
        characterSet.Trim().StartsWith("utf8", StringComparison.OrdinalIgnoreCase);
}

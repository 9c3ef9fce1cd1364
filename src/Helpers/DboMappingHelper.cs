/*
 * Copies string values onto writable properties of an object by reflection. Only keys starting
 * with the exact, case-sensitive prefix db: are used, and the rest of each key is matched to a
 * property name. Values are converted with Convert.ChangeType, and a failed conversion is logged
 * as a warning and skipped, so one bad value does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Serilog;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public class DboMappingHelper : IDboMappingHelper
    {
        private readonly ILogger _logger;

        public DboMappingHelper(ILogger logger)
        {
            _logger = logger;
        }

        public void MapResolvedFieldsToDbo<T>(T dbo, Dictionary<string, string> resolvedFields) where T : class
        {
            if (dbo == null || resolvedFields == null || !resolvedFields.Any())
                return;

            var type = typeof(T);
            // Properties come from the runtime type, so members declared on a subclass of T can be
            // set too; T itself only feeds the log text.
            var properties = dbo.GetType().GetProperties();

            foreach (var kvp in resolvedFields)
            {
                // Parse the custom tag format (e.g., "db:ExternalStatus")
                if (kvp.Key.StartsWith("db:"))
                {
                    string targetColumnName = kvp.Key.Substring(3); // Strip off "db:"

                    // Matches the name as given or with underscores removed, both
                    // case-insensitively, so db:external_status finds ExternalStatus.
                    var prop = properties.FirstOrDefault(p =>
                        string.Equals(p.Name, targetColumnName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, targetColumnName.Replace("_", ""), StringComparison.OrdinalIgnoreCase)
                    );

                    if (prop != null && prop.CanWrite)
                    {
                        try
                        {
                            // Safely convert the string value to the property's native type (e.g., int)
                            var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                            // Nullable types are unwrapped because Convert.ChangeType cannot
                            // target Nullable<T>. An empty string for a numeric property throws
                            // here and ends in the warning, leaving the property unchanged.
                            var convertedValue = Convert.ChangeType(kvp.Value, targetType);

                            prop.SetValue(dbo, convertedValue);
                            _logger.Debug("Dynamically mapped {Column} to property {Property} on {Type}", targetColumnName, prop.Name, type.Name);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning("Failed to map dynamic column {Column} to property {Property}: {Error}", targetColumnName, prop.Name, ex.Message);
                        }
                    }
                }
            }
        }
    }
}

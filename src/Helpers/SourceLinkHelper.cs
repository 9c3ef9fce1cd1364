/*
 * Writes a single association row from a newly created source record to one target record, guided
 * by one active config for the org, source module and target module. LinkAsync queries candidate
 * configs with GetActiveConfigsAsync, hands them to PickConfig, and upserts one row through the
 * repository with a null transaction. When no config qualifies, it returns false and writes
 * nothing. Database errors are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>Parameters for a single source-link upsert.</summary>
    public sealed class SourceLinkRequest
    {
        public required int    OrgId           { get; init; }
        public required int    SourceModuleId  { get; init; }
        public required int    SourceRecordId  { get; init; }
        public int?            SourceCategoryId{ get; init; }
        public required int    TargetModuleId  { get; init; }
        public required int    TargetRecordId  { get; init; }
        /// <summary>
        /// Stored on the row only when the chosen config is field-wise.
        /// </summary>
        public int?            FieldSectionId  { get; init; }
        public string?         FieldCheckId    { get; init; }
        public required int    UserId          { get; init; }
    }

    /// <summary>
    /// Writes forward, row-level source→target links on module record creation.
    /// Complements <see cref="ModuleAssociationHelper.SyncAssociationsAsync"/>, which reconciles
    /// many-to-many associations on updates.
    ///
    /// For the just-created source, this picks at most ONE source-link config (field-wise preferred
    /// over wildcard, category-matched preferred over generic, lowest id as tiebreak) and upserts a
    /// single <c>module_record_associations</c> row. No stale-cleanup pass — single-valued FK stays
    /// single by design.
    /// </summary>
    public static class SourceLinkHelper
    {
        private const string ActiveConfigsQuery =
        @"
        SELECT id, category_id, check_id
        FROM org_module_association_configs
        WHERE organisation_id = @OrgId
          AND source_module_id = @SourceModuleId
          AND target_module_id = @TargetModuleId
          AND status = 1
          AND (category_id IS NULL OR category_id = @CategoryId)";

        public static async Task<bool> LinkAsync(MySqlConnection conn, SourceLinkRequest request)
        {
            var configs = await GetActiveConfigsAsync(conn, request).ConfigureAwait(false);

            OrgModuleAssociationConfigDbo picked = PickConfig(configs, request.SourceCategoryId, request.FieldCheckId);
            if (picked == null) return false;

            // A config with a blank CheckId is a wildcard, and its row gets null SectionId and
            // CheckId even if the request carries field values.
            bool isFieldWise = !string.IsNullOrWhiteSpace(picked.CheckId);

            var assoc = new ModuleRecordAssociationDbo
            {
                OrganisationId      = request.OrgId,
                AssociationConfigId = picked.Id,
                SourceModuleId      = request.SourceModuleId,
                SourceRecordId      = request.SourceRecordId,
                TargetModuleId      = request.TargetModuleId,
                TargetRecordId      = request.TargetRecordId,
                SectionId           = isFieldWise ? request.FieldSectionId : null,
                CheckId             = isFieldWise ? picked.CheckId : null,
                CreatedBy           = request.UserId,
                ModifiedBy          = request.UserId
            };

            var repo = new ModuleRecordAssociationsRepo(conn);
            await repo.UpsertAssociationsAsync(new List<ModuleRecordAssociationDbo> { assoc },
                                               conn, transaction: null)
                      .ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Pure selection rule.
        /// Preference: (1) field-wise match with exact category,
        ///             (2) field-wise match with null category,
        ///             (3) wildcard with exact category,
        ///             (4) wildcard with null category.
        /// Within each tier, lowest <c>id</c> wins.
        /// </summary>
        public static OrgModuleAssociationConfigDbo PickConfig(
            IReadOnlyList<OrgModuleAssociationConfigDbo> configs,
            int? sourceCategoryId,
            string fieldCheckId)
        {
            if (configs == null || configs.Count == 0) return null;

            // Field-wise candidates are considered only when the request names a check; otherwise
            // selection goes straight to wildcards.
            if (!string.IsNullOrWhiteSpace(fieldCheckId))
            {
                // Takes configs whose CheckId equals the field's, case-insensitively. Those whose
                // non-null CategoryId equals the source category sort first, then lowest Id; a
                // config for a different category still ranks behind them. With a null source
                // category, all candidates tie and the lowest Id wins. Example: configs 5 (no
                // category) and 9 (category 2) both on check 3_a, with source category 2, gives 9.
                var fieldWise = configs
                    .Where(c => string.Equals(c.CheckId, fieldCheckId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(c => c.CategoryId != null && c.CategoryId == sourceCategoryId)
                    .ThenBy(c => c.Id)
                    .FirstOrDefault();
                // If no config targets this field, selection falls back to wildcards rather than
                // returning null.
                if (fieldWise != null) return fieldWise;
            }

            // Field-wise configs for other checks never qualify here, since only blank CheckIds
            // count as wildcards.
            var wildcards = configs.Where(c => string.IsNullOrWhiteSpace(c.CheckId)).ToList();

            OrgModuleAssociationConfigDbo wildcardWithCategory = null;
            if (sourceCategoryId.HasValue)
            {
                wildcardWithCategory = wildcards
                    .Where(c => c.CategoryId == sourceCategoryId)
                    .OrderBy(c => c.Id)
                    .FirstOrDefault();
            }
            // An exact-category wildcard wins; failing that, the null-category wildcard with the
            // lowest Id is chosen. A wildcard for a different category is never chosen, and null
            // results when neither exists.
            return wildcardWithCategory
                ?? wildcards.Where(c => c.CategoryId == null).OrderBy(c => c.Id).FirstOrDefault();
        }

        private static async Task<List<OrgModuleAssociationConfigDbo>> GetActiveConfigsAsync(
            MySqlConnection conn, SourceLinkRequest request)
        {
            var configs = new List<OrgModuleAssociationConfigDbo>();

            await using var cmd = new MySqlCommand(ActiveConfigsQuery, conn);
            cmd.Parameters.AddWithValue("@OrgId",          request.OrgId);
            cmd.Parameters.AddWithValue("@SourceModuleId", request.SourceModuleId);
            cmd.Parameters.AddWithValue("@TargetModuleId", request.TargetModuleId);
            cmd.Parameters.AddWithValue("@CategoryId",     request.SourceCategoryId ?? (object)DBNull.Value);

            await using DbDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Only id, category_id and check_id are read. Org and module ids are copied from
                // the request, which the query already filtered on, and other fields such as
                // SectionId keep their defaults.
                configs.Add(new OrgModuleAssociationConfigDbo
                {
                    Id             = Convert.ToInt32(reader["id"]),
                    OrganisationId = request.OrgId,
                    SourceModuleId = request.SourceModuleId,
                    TargetModuleId = request.TargetModuleId,
                    CategoryId     = reader["category_id"] is DBNull ? (int?)null : Convert.ToInt32(reader["category_id"]),
                    CheckId        = reader["check_id"]    is DBNull ? null       : Convert.ToString(reader["check_id"])
                });
            }
            return configs;
        }
    }
}

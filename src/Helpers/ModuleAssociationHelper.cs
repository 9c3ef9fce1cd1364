/*
 * Reconciles the rows that link one source record to target records with the module-association
 * checks found in that record's sections JSON. SyncAssociationsAsync loads the source module's
 * active association configs and flattens every module-association check into
 * ModuleAssociationCheckDto entries once. For each config it then picks the target ids that config
 * covers, upserts them and, on updates, deactivates rows for ids no longer present. All database
 * work runs on the caller's connection and transaction, which this code neither commits nor rolls
 * back.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    public static class ModuleAssociationHelper
    {
        /// <summary>
        /// Full sync for module-record associations. Deterministic operation:
        ///   1. Load active configs for this source module (filtered by categoryId scope)
        ///   2. For each config, extract target record IDs from module-association checks in sectionsJson:
        ///        - No sectionId/checkId on config → use ALL module-association checks
        ///        - Only sectionId set (no checkId) → use all module-association checks in that section
        ///        - checkId set → use only the single matching module-association check
        ///   3. Upsert active associations
        ///   4. If isUpdate → deactivate associations that are no longer present in sectionsJson (isActive = false)
        /// Pass null categoryId for modules without categories (e.g. Action Plans).
        /// </summary>
        public static async Task<bool> SyncAssociationsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            int orgId,
            int sourceModuleId,
            int sourceRecordId,
            int? categoryId,
            JToken sectionsJson,
            int currentUserId,
            bool isUpdate = false)
        {
            // Any exception from the repository or the JSON walk is written to the console and
            // returned as false. Earlier configs in the loop may already have been upserted inside
            // the still-open transaction, so callers must check the result.
            try
            {
                var assocRepo = new ModuleRecordAssociationsRepo(conn);

                List<OrgModuleAssociationConfigDbo> configs =
                    await assocRepo.GetActiveConfigsBySourceModuleAsync(orgId, sourceModuleId, categoryId, conn, transaction);

                // Having no configs for this org, module and category scope is not an error; there
                // is nothing to sync, so the result is true and the JSON is never read.
                if (configs == null || configs.Count == 0)
                    return true;

                // Accepts either a bare array of sections or an object that wraps one under
                // "Sections". An object without that key, or a null token, yields no checks, so
                // every config resolves to an empty id list.
                JToken sectionsArray = (sectionsJson as JObject)?["Sections"] ?? sectionsJson;
                List<ModuleAssociationCheckDto> allAssocChecks = ExtractModuleAssociationChecks(sectionsArray);

                foreach (OrgModuleAssociationConfigDbo config in configs)
                {
                    List<int> targetRecordIds = ResolveTargetRecordIds(config, allAssocChecks);

                    if (targetRecordIds.Count > 0)
                    {
                        var assocList = new List<ModuleRecordAssociationDbo>();
                        foreach (int targetRecordId in targetRecordIds)
                        {
                            // Each row copies the config's SectionId and CheckId, so it records
                            // the config's scope rather than the particular check the id was read
                            // from.
                            assocList.Add(new ModuleRecordAssociationDbo
                            {
                                OrganisationId      = orgId,
                                AssociationConfigId = config.Id,
                                SourceModuleId      = config.SourceModuleId,
                                SourceRecordId      = sourceRecordId,
                                TargetModuleId      = config.TargetModuleId,
                                SectionId           = config.SectionId,
                                CheckId             = config.CheckId,
                                TargetRecordId      = targetRecordId,
                                ModifiedBy          = currentUserId,
                                CreatedBy           = currentUserId
                            });
                        }

                        await assocRepo.UpsertAssociationsAsync(assocList, conn, transaction);
                    }

                    // Always deactivate stale, regardless of whether targetRecordIds is empty.
                    // If the user cleared the check value, targetRecordIds is empty and the
                    // existing association gets deactivated. On CREATE there is nothing to
                    // deactivate (no prior records), so skip to avoid unnecessary DB calls.
                    if (isUpdate)
                    {
                        // Receives the ids just resolved for this config, which may be empty, so
                        // the repository can tell which existing rows for this config and source
                        // record are no longer wanted.
                        await assocRepo.DeactivateStaleAssociationsAsync(
                            config.Id,
                            config.SourceModuleId,
                            sourceRecordId,
                            targetRecordIds,
                            currentUserId,
                            conn,
                            transaction);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in SyncAssociationsAsync: {ex}");
                return false;
            }
        }

        // -------------------------------------------------------------------------

        private static List<ModuleAssociationCheckDto> ExtractModuleAssociationChecks(JToken sectionsJson)
        {
            var result = new List<ModuleAssociationCheckDto>();

            if (sectionsJson is not JArray sectionsArr)
                return result;

            foreach (JToken section in sectionsArr)
            {
                JToken checks = section["Checks"];
                if (checks == null) continue;

                foreach (JToken check in checks)
                {
                    // Type is matched case-insensitively, so "Module-Association" also counts;
                    // checks with no Type or another type are skipped.
                    string type = check["Type"]?.ToString() ?? string.Empty;
                    if (!string.Equals(type, "module-association", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A check without a usable Id is dropped, because both section-scoped and
                    // check-scoped config matching key off it.
                    string checkId = check["Id"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(checkId))
                        continue;

                    // SectionId comes from the Id's numeric prefix, not from the enclosing section
                    // object. Ids are flattened from Value and may repeat; ResolveTargetRecordIds
                    // removes the duplicates.
                    var dto = new ModuleAssociationCheckDto
                    {
                        CheckId          = checkId,
                        SectionId        = ParseSectionIdFromCheckId(checkId),
                        TargetRecordIds  = ParseTargetRecordIds(check["Value"])
                    };

                    result.Add(dto);
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses one of three scopes from the config. With no section and no check it uses every
        /// module-association check; with a section alone it uses checks whose parsed SectionId
        /// equals it; with a check id it uses only checks with that Id, compared
        /// case-insensitively, and ignores SectionId. Ids keep first-seen order and are
        /// deduplicated. Example: checks 3_a [7, 8] and 4_b [8, 9] give [7, 8] for SectionId 3 and
        /// [7, 8, 9] for no scope.
        /// </summary>
        private static List<int> ResolveTargetRecordIds(OrgModuleAssociationConfigDbo config, List<ModuleAssociationCheckDto> allAssocChecks)
        {
            var targetIds = new List<int>();

            // Both sectionId and checkId null → all module-association checks
            if (config.SectionId == null && string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (ModuleAssociationCheckDto check in allAssocChecks)
                {
                    foreach (int id in check.TargetRecordIds)
                    {
                        if (!targetIds.Contains(id))
                            targetIds.Add(id);
                    }
                }
                return targetIds;
            }

            // sectionId set but checkId null → all module-association checks in this section
            if (config.SectionId != null && string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (ModuleAssociationCheckDto check in allAssocChecks)
                {
                    if (check.SectionId == config.SectionId.Value)
                    {
                        foreach (int id in check.TargetRecordIds)
                        {
                            if (!targetIds.Contains(id))
                                targetIds.Add(id);
                        }
                    }
                }
                return targetIds;
            }

            // checkId set → specific module-association check
            if (!string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (ModuleAssociationCheckDto check in allAssocChecks)
                {
                    if (string.Equals(check.CheckId, config.CheckId, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (int id in check.TargetRecordIds)
                        {
                            if (!targetIds.Contains(id))
                                targetIds.Add(id);
                        }
                    }
                }
                return targetIds;
            }

            return targetIds;
        }

        /// <summary>
        /// Reads the digits before the first underscore: "12_abc" gives 12, while "_abc", "abc" and
        /// "x_1" each give -1 because the prefix is empty, absent or not an integer.
        /// </summary>
        private static int ParseSectionIdFromCheckId(string checkId)
        {
            if (string.IsNullOrWhiteSpace(checkId))
                return -1;

            int underscoreIdx = checkId.IndexOf('_');
            if (underscoreIdx <= 0)
                return -1;

            string prefix = checkId.Substring(0, underscoreIdx);
            if (int.TryParse(prefix, out int sectionId))
                return sectionId;

            return -1;
        }

        /// <summary>
        /// Flattens a check Value into integers. Null or JSON null gives an empty list, and a
        /// scalar such as "42" or 42 gives [42]. Arrays are walked recursively, so [1, [2, "3"],
        /// "x"] gives [1, 2, 3]; entries whose text does not parse as an int, including objects,
        /// are skipped silently.
        /// </summary>
        private static List<int> ParseTargetRecordIds(JToken valueToken)
        {
            var ids = new List<int>();
            if (valueToken == null || valueToken.Type == JTokenType.Null)
                return ids;

            if (valueToken.Type == JTokenType.Array)
            {
                foreach (JToken item in (JArray)valueToken)
                {
                    if (item.Type == JTokenType.Array)
                    {
                        ids.AddRange(ParseTargetRecordIds(item));
                    }
                    else if (int.TryParse(item.ToString(), out int id))
                    {
                        ids.Add(id);
                    }
                }
            }
            else if (int.TryParse(valueToken.ToString(), out int singleId))
            {
                ids.Add(singleId);
            }

            return ids;
        }
    }

    // -------------------------------------------------------------------------

    public class ModuleAssociationCheckDto
    {
        public string CheckId { get; set; } = string.Empty;
        /// <summary>
        /// Holds -1 when the check Id has no numeric prefix before an underscore.
        /// </summary>
        public int SectionId { get; set; }
        public List<int> TargetRecordIds { get; set; } = new List<int>();
    }
}

using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Helpers
{
    /// <summary>
    /// A record created in a target module, with what is needed to write its audit log entry.
    /// </summary>
    public sealed class CreatedRecord
    {
        /// <summary>module the record was created on</summary>
        public required string ModuleName { get; init; }
        /// <summary>id of that module</summary>
        public required int ModuleId { get; init; }
        /// <summary>organisation the record was created under</summary>
        public required int OrgId { get; init; }
        /// <summary>id of the created row in the target module's table</summary>
        public required int RecordId { get; init; }
        /// <summary>the checks payload that was stored on the row</summary>
        public required string ChecksJson { get; init; }
        /// <summary>the workflow "created" transition written for the record</summary>
        public required AuditLogTransitionHistoryDbo Creation { get; init; }
    }

    /// <summary>
    /// Steps shared by the consumers that create a record in a target module: read the user's ACM roles,
    /// start the category workflow, parse the source checks, resolve the due date, build the "created"
    /// transition and the initial checks, and write the audit log.
    /// </summary>
    public static class TargetCreationSteps
    {
        /// <summary>
        /// The dimension key the category workflow routes on.
        /// </summary>
        private const string CategoryDimensionKey = "CategoryTypeId";

        /// <summary>
        /// The user's ACM role ids at the organisation - an empty list when the user holds none.
        /// </summary>
        public static List<int> GetUserRoleIds(string connectionString, int userId, int orgId)
        {
            // Role rows without an ACM role id are dropped, so the list holds only real ids and
            // can be empty.
            return new UsersRepo(connectionString).GetUserAcmRoleByUserIdOrgId(userId, orgId)
                .Where(role => role.AcmRoleId.HasValue).Select(role => role.AcmRoleId.GetValueOrDefault()).ToList();
        }

        /// <summary>
        /// Starts the category workflow on the new row, routed on its <paramref name="categoryId"/>, and
        /// returns the resulting state.
        /// </summary>
        public static Task<InitialWorkflowStateResult?> StartCategoryWorkflowAsync(IWorkflowHelper workflowHelper,
            int orgId, int moduleId, int userId, List<int> roleIds, int categoryId)
        {
            // The category id goes in as an invariant-culture string, so the routing value never
            // depends on the host's culture settings.
            var dimensions = new Dictionary<string, List<string>>
            {
                [CategoryDimensionKey] = new() { categoryId.ToString(CultureInfo.InvariantCulture) }
            };
            // The workflow helper picks the initial state from these dimensions. A category with
            // no matching route shows up in the result the helper returns, not here.
            return workflowHelper.InitializeWorkflowStateAsync(orgId, moduleId, userId, roleIds, dimensions);
        }

        /// <summary>
        /// Parses a checks JSON, or returns null (logging why) when it cannot be parsed.
        /// </summary>
        public static JToken? TryParseChecks(ILogger logger, string checksJson, string module)
        {
            try
            {
                // A null, empty or whitespace checks string fails to parse here and is reported
                // through the same warning path as malformed JSON.
                return JToken.Parse(checksJson);
            }
            catch (JsonException exception)
            {
                logger.Warning(exception, "{Module}: the checks JSON could not be parsed", module);
                // Callers treat null as "no checks". BuildInitialChecks then stores no checks at
                // all, and the audit log records null checks.
                return null;
            }
        }

        /// <summary>
        /// The UTC date of <paramref name="checks"/>' expected due date in the organisation's time zone, or
        /// null when the checks carry none.
        /// </summary>
        public static DateTime? DueDateFromChecks(string connectionString, int orgId, JToken checks)
        {
            // A missing time zone is passed on as null, and ChecksDateHelper decides how to read
            // the date in that case.
            string? timeZone = new OrganisationRepo(connectionString).GetTimeZoneByOrgId(orgId);
            return ChecksDateHelper.ExtractUtcDate(checks, ConstantsDBO.ExpectedDueDateKeys, timeZone);
        }

        /// <summary>
        /// The "Create" transition for a newly created row, on the state the category workflow placed it in,
        /// taken by the given user at the given time.
        /// </summary>
        public static AuditLogTransitionHistoryDbo BuildCreateTransition(InitialWorkflowStateResult state,
            int userId, UserOrganisationDBO user, List<int> roleIds, DateTime createdAt)
        {
            // WorkflowStateId stays null until the row is inserted. The caller has to fill it in
            // before the transition is written to the audit log.
            return new AuditLogTransitionHistoryDbo
            {
                Trigger = "Create",
                WorkflowStateId = null,// set after Insert
                StateName = state.StateName,
                StateTypeId = state.StateTypeId,
                UserId = userId,
                UserName = user?.DisplayName,
                CreatedByPicture = user?.Photo,
                UserAcmRoleId = roleIds.Count > 0 ? roleIds[0] : null,
                TransitionedAt = createdAt
            };
        }

        /// <summary>
        /// The action checks JSON and the list-page checks JSON stored on a newly created row, both built
        /// from <paramref name="checks"/>. Both null when there are no checks.
        /// </summary>
        public static (string? ActionChecksJson, string? ListPageChecksJson) BuildInitialChecks(JToken? checks,
            AuditLogTransitionHistoryDbo creation)
        {
            if (checks == null)
            {
                return (null, null);
            }
            // Missing creation fields fall back to user 0, empty names and the current UTC time,
            // so the initial action checks are always built.
            string actionChecksJson = ChecksFormatHelper.BuildInitialActionChecksJson(checks,
                creation.UserId ?? 0, creation.UserName ?? string.Empty, creation.StateName ?? string.Empty,
                creation.TransitionedAt ?? DateTime.UtcNow);
            return (actionChecksJson, ChecksFormatHelper.BuildListPageChecksJson(checks));
        }

        /// <summary>
        /// Writes the audit log entry for a created record, with its "created" transition. A write failure
        /// is logged and never rethrown.
        /// </summary>
        public static async Task WriteCreateAuditLogAsync(string connectionString, ILogger logger, CreatedRecord record)
        {
            // The whole build-and-insert is wrapped, so an audit failure never undoes or blocks
            // the record that was already created.
            try
            {
                var auditLog = new AuditLogRecordsDbo
                {
                    OrganisationId = record.OrgId,
                    ModuleId = record.ModuleId,
                    EntityId = record.RecordId,
                    OldValue = null,
                    NewValue = new AuditLogInspectionV2Dbo { Checks = TryParseChecks(logger, record.ChecksJson,
                        record.ModuleName) },
                    CreatedBy = record.Creation.UserId ?? 0,
                    CreatedByName = record.Creation.UserName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = record.Creation
                };
                // The checks are parsed again from the stored JSON. An unparseable payload logs a
                // second warning and is audited with null checks.
                await new AuditLogHistoryRepo(connectionString).InsertAuditLogRecordAsync(auditLog).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Every exception is swallowed here, including cancellation, so callers cannot
                // tell whether the audit entry exists.
                logger.Warning(exception, "{Module} {RecordId}: the audit log record could not be written (non-blocking)",
                    record.ModuleName, record.RecordId);
            }
        }

        /// <summary>
        /// The user ids assigned in the given fields, read from the first of <see cref="AssigneeKeys"/>
        /// present. The value is a single id or a JSON array of ids; returned distinct.
        /// </summary>
        public static List<int> ReadAssignedUserIds(IReadOnlyDictionary<string, string>? fields)
        {
            // Only the first key that is present is used, even when its value is blank. A blank
            // value gives an empty list, and the later keys are not tried.
            string? raw = fields == null
                ? null
                : AssigneeKeys.Where(fields.ContainsKey).Select(key => fields[key]).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<int>();
            }
            JToken parsed;
            try
            {
                // A value that is not valid JSON, such as a bare non-numeric word, is kept as a
                // single string token.
                parsed = JToken.Parse(raw);
            }
            catch (JsonException)
            {
                // This fallback means a malformed value never throws. It yields an empty list
                // unless the whole string parses as an int.
                parsed = new JValue(raw);
            }
            IEnumerable<JToken> tokens = parsed is JArray array ? array : new[] { parsed };
            // Non-numeric, zero and negative entries are dropped. For example "[5,\"x\",0,5]"
            // gives [5].
            return tokens.Select(item => int.TryParse(item.ToString(), out int id) ? id : 0)
                .Where(id => id > 0).Distinct().ToList();
        }

        /// <summary>
        /// The field keys the assignment is read from, in order of preference.
        /// </summary>
        private static readonly string[] AssigneeKeys = ["db:assigned_to", "db:assigned_to_id", "assigned_to"];
    }
}

using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using TELMEVO.ModuleTriggerEngine.Services.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELMEVO.ModuleTriggerEngine.Services
{
    /// <summary>
    /// Service to create User/Visitor records for the visitor management workflow.
    /// Utilizes the trigger engine's map-driven architecture to create users
    /// with configured roles, while securely enrolling them into default courses.
    /// </summary>
    public class VisitorUserCreationService : ITargetRecordCreationService
    {
        private readonly ILogger _logger;
        private readonly string _connectionString;
        private readonly int _usersModuleId;

        public VisitorUserCreationService(ILogger logger, IConfiguration configuration)
        {
            _logger = logger;
            _connectionString = configuration.GetConnectionString("DBConnection") ?? string.Empty;
            // The Users module id is looked up once, here in the constructor, and CanHandle
            // depends on it. If the connection string is missing, the lookup runs against an empty
            // string.
            _usersModuleId = new OsmoguardRepo(_connectionString).GetAcmModuleIdByModuleName("Users");
        }

        /// <summary>
        /// Determines if this service can handle the given target module ID.
        /// </summary>
        public bool CanHandle(int targetModuleId)
        {
            return targetModuleId == _usersModuleId;
        }

        /// <summary>
        /// Creates a User (Visitor) record in the organisation.
        /// The role and mandatory user fields are resolved automatically from DB,
        /// while the YAML mappings provide the visitor's specific data (Name, Mobile, etc.).
        /// </summary>
        public async Task<int?> CreateRecordAsync(
            int orgId,
            int targetModuleId,
            int? targetModuleTypeId,
            int createdByUserId,
            Dictionary<string, string> resolvedFields)
        {
            _logger.Information("[VisitorUser] Starting user creation for OrgId={OrgId}", orgId);

            try
            {
                // ─── 1. Validate site Context ─────────────────────────────────────────
                resolvedFields.TryGetValue("db:site_id", out var siteIdStr);
                // A missing key leaves siteIdStr null, and TryParse then fails, so a missing value
                // and a non-numeric value are both rejected. Zero and negative ids are rejected
                // too, and nothing has been written yet.
                if (!int.TryParse(siteIdStr, out var siteId) || siteId <= 0)
                {
                    _logger.Error("[VisitorUser] Missing or invalid site_id in resolvedFields for OrgId={OrgId}. Ensure the field mapping includes source db_column site_id.", orgId);
                    return null;
                }

                // ─── 2. Resolve role(s) and batch(es) BEFORE any DB write ────────────
                //
                //  GATE 1 — Role resolution (direct from DB)
                //    VisitorUserCreationService bypasses the YAML field mappings for roles.
                //    It reads directly from `pwa_qrcode_default_roles` to obtain the single,
                //    authoritative role for this organisation.
                //
                //  GATE 2 — Batch resolution (direct from DB)
                //    VisitorUserCreationService bypasses the YAML field mappings for courses.
                //    It reads directly from `pwa_default_courses` to obtain the authoritative
                //    batch list for this organisation + site combination.
                //
                // This service handles all database interactions for enrolment cleanly.

                var usersRepo = new UsersRepo(_connectionString);
                var coursesRepo = new CoursesRepo(_connectionString);

                // Both gates run before any insert, so a missing configuration returns null
                // without leaving a partial user behind.
                var resolvedAcmRoleIds = usersRepo.GetAcmRoleIdByOrgId(orgId);
                if (!resolvedAcmRoleIds.Any())
                {
                    _logger.Error(
                        "[VisitorUser] GATE 1 FAILED: No default PWA role configured for OrgId={OrgId}. " +
                        "Add a row to pwa_qrcode_default_roles before visitor management can create users.",
                        orgId);
                    return null;
                }

                var defaultBatches = await coursesRepo.GetDefaultCourseBatchesForVisitorAsync(orgId, siteId).ConfigureAwait(false);
                if (!defaultBatches.Any())
                {
                    _logger.Error(
                        "[VisitorUser] GATE 2 FAILED: No default course batch configured for OrgId={OrgId}, SiteId={SiteId}. " +
                        "Add a row to pwa_default_courses before visitor management can enroll users.",
                        orgId, siteId);
                    return null;
                }

                // Extract visitor name strings
                resolvedFields.TryGetValue("db:first_name", out var firstName);
                resolvedFields.TryGetValue("db:last_name", out var lastName);
                resolvedFields.TryGetValue("db:visitor_name", out var visitorName);

                resolvedFields.TryGetValue("db:mobile_number", out var mobileNumber);
                resolvedFields.TryGetValue("db:country_code", out var countryCode);

                // Fallback split if first/last are missing but visitor_name is present
                string fName = string.Empty, lName = string.Empty;
                if (!string.IsNullOrWhiteSpace(firstName))
                {
                    fName = firstName.Trim();
                    lName = lastName?.Trim() ?? string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(visitorName))
                {
                    var trimmedName = visitorName.Trim();
                    var firstSpace = trimmedName.IndexOf(' ');
                    // The value was trimmed just above, so a space can't sit at index 0; -1 means
                    // a single word, which becomes the first name with an empty last name.
                    if (firstSpace > 0)
                    {
                        fName = trimmedName.Substring(0, firstSpace).Trim();
                        lName = trimmedName.Substring(firstSpace + 1).Trim();
                    }
                    else
                    {
                        fName = trimmedName;
                    }
                }

                // Resolve CountryId based on countryCode
                int countryId = 0;
                // When there is no country code, countryId stays 0, and the user is stored with a
                // null CountryId.
                if (!string.IsNullOrWhiteSpace(countryCode))
                {
                    countryId = usersRepo.GetCountryIdByCountryCode(countryCode);
                }

                // ─── 3. Idempotency Check ───────────────────────────────────────────
                // For repeat visitors, the same VM record can fire multiple webhooks
                // (status='Live' → 'Recorded' → ...). The first webhook creates the
                // user; on subsequent webhooks we MUST detect the existing record
                // via visitor_management.visitor_user_id and reuse it instead of
                // emitting a duplicate INSERT (which would either increment the
                // email_address suffix via InsertAllTypeUser's LIKE-based dedup
                // and create an orphan user_logins row, or pollute the targetRecordId
                // map with a stale value).
                resolvedFields.TryGetValue("source_record_id", out var sourceRecordIdStr);
                resolvedFields.TryGetValue("source_module_id", out var sourceModuleIdStr);

                if (int.TryParse(sourceRecordIdStr, out var srcRecordId)
                    && int.TryParse(sourceModuleIdStr, out var srcModuleId))
                {
                    // Checked before the returning-visitor lookup: a logged success returns its
                    // user id at once, so none of the later steps (login, organisation, roles,
                    // site, company, courses, back-fill) run again for that source record.
                    var existingUserId = await GetExistingCreatedUserIdAsync(srcModuleId, srcRecordId).ConfigureAwait(false);
                    if (existingUserId.HasValue)
                    {
                        _logger.Information(
                            "[VisitorUser] User already created (id={UserId}) for SourceModule={SrcMod} SourceRecord={SrcRec}. Skipping.",
                            existingUserId.Value, srcModuleId, srcRecordId);
                        return existingUserId.Value;
                    }
                }

                // Returning-visitor signal: if visitor_management.visitor_user_id is already
                // populated (a previous VM for this visitor reached the back-fill), we want
                // to AUGMENT the existing user with the new site/roles/courses, not create
                // a phantom duplicate. We DO NOT call InsertAllTypeUser in that case.
                int? returningVisitorUserId = null;
                if (int.TryParse(sourceRecordIdStr, out var vmRowId) && vmRowId > 0)
                {
                    var vmRepo = new VisitorManagementRepo(_connectionString);
                    var priorVisitorRow = await vmRepo.GetRecordByIdAsync(orgId, vmRowId).ConfigureAwait(false);
                    // The property pattern matches only a non-null row whose VisitorUserId is
                    // above zero; a null or zero id is treated as a first visit.
                    if (priorVisitorRow is { VisitorUserId: > 0 })
                    {
                        returningVisitorUserId = priorVisitorRow.VisitorUserId.Value;
                    }
                }

                var isReturningVisitor = returningVisitorUserId.HasValue;

                // ─── 4. Create the User (skip when reusing an existing visitor) ────
                string? newlyGeneratedUid = null;
                int userId;
                if (isReturningVisitor)
                {
                    userId = returningVisitorUserId!.Value;
                    _logger.Information(
                        "[VisitorUser] Reusing existing user {UserId} for repeat visitor on OrgId={OrgId} (VisitorManagementId={VmId}); skipping InsertAllTypeUser.",
                        userId, orgId, vmRowId);
                }
                else
                {
                    var newUser = new UserDBO
                    {
                        FirstName = fName?.Trim(),
                        LastName = lName?.Trim(),
                        MobileNumber = mobileNumber?.Trim(),
                        CountryCode = countryCode?.Trim(),
                        CountryId = countryId > 0 ? countryId : null,

                        // Generate a unique 12-char alphanumeric UID (matching CreateUserForJsonData pattern)
                        UserUid = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper()
                    };

                    newlyGeneratedUid = newUser.UserUid;
                    // The generated UID is kept in newlyGeneratedUid so that the login row below
                    // carries the same value. For a returning visitor it stays null.
                    userId = usersRepo.InsertAllTypeUser(newUser);

                    // A non-positive id is treated as a failed insert, and the method returns
                    // before any dependent rows are written.
                    if (userId <= 0)
                    {
                        _logger.Error("[VisitorUser] InsertAllTypeUser returned 0 for OrgId={OrgId}.", orgId);
                        return null;
                    }
                }

                // ─── 5. Create user login record ─────────────────────────────────
                //  On a repeat visitor the user may have been auto-invited earlier
                //  (UserLogin created with email + PWA access for notifications) but
                //  the user was NOT properly backfilled into visitor_user_id at that
                //  time. GetUserLoginRecordByEmail picks up that pre-existing login
                //  and we reuse it, preventing 'Email address already exists' errors.
                var existingUserLogin = usersRepo.GetUserLoginRecordByEmail(userId, orgId);
                // When a login row already exists, its id is reused and nothing is inserted.
                // Otherwise a new row is created below with the UID generated in step 4.
                int? userLoginId = existingUserLogin?.Id;

                if (!userLoginId.HasValue)
                {
                    userLoginId = usersRepo.InsertUserLoginDetails(new UserLoginDBO
                    {
                        UserId = userId,
                        OrganisationId = orgId,
                        UserUid = newlyGeneratedUid
                    });

                    _logger.Information("[VisitorUser] Created user_logins row {UserLoginId} for user {UserId} on OrgId={OrgId}.", userLoginId, userId, orgId);
                }

                // ─── 6. Create user_organisation record (only on first creation) ─
                //  For a repeat visitor the user_organisation row already exists
                //  for (userId, orgId); skip this step so the unique-index on
                //  user_organisation doesn't reject the insert.
                var existingUserOrg = usersRepo.GetUserOrganisationByUserAndOrgId(userId, orgId);
                // On a first creation the insert always runs, even when a row is found. It is
                // skipped only for a returning visitor who already has a user_organisation row for
                // this organisation.
                if (!isReturningVisitor || existingUserOrg is null)
                {
                    var userOrg = new UserOrganisationDBO
                    {
                        OrganisationId = orgId,
                        UserId = userId,
                        UserLoginId = userLoginId,

                        Role = Role.Visitor,
                        UserType = UserType.Visitor,
                        VerificationStatus = VerificationStatus.PendingVerification,
                        UserCreationSource = UserCreationSource.Add,

                        IsActive = true,
                        IsPortalUser = false,
                    };

                    usersRepo.InsertUserOrganisation(userOrg);
                }

                // ─── 7. Create Access Control Matrix (ACM) role assignments ──────
                //  Insert only roles that don't already exist for the user (so a
                //  returning visitor does not receive a PK-collision, but may be
                //  upgraded with newly-configured additional roles via subsequent
                //  cohorts).
                foreach (var thisRoleId in resolvedAcmRoleIds)
                {
                    var userAcmRole = usersRepo.GetUserAcmRoleByUserIdRoleIdOrgId(userId, thisRoleId, orgId);

                    // Same rule as the user_organisation step. A new user gets every resolved
                    // role, while a returning user gets only the roles with no existing row for
                    // this organisation.
                    if (!isReturningVisitor || userAcmRole is null)
                    {
                        usersRepo.InsertUserAcmRole(userId, thisRoleId, orgId);
                    }
                }

                // ─── 7.5 Assign initial site (only when not already present) ─────
                //  Resolved siteId comes from resolvedFields["db:site_id"] which is
                //  populated by the source-context resolver from the YAML mapping.
                //  Guard against duplicate site rows that confuse the PW3 sites endpoint.
                var existingSiteIds = usersRepo.GetExistingLocationIdsByUserId(userId);
                var siteAlreadyAssigned = existingSiteIds.Contains(siteId);
                // A new user always gets the site row. A returning user gets it only when the site
                // id is not among their existing location ids.
                if (!isReturningVisitor || !siteAlreadyAssigned)
                {
                    usersRepo.InsertIncidentSites(siteId, userId);
                }

                // ─── 7.75 Link user to company (required by GetUserById PW3 endpoint) ───
                //  The PW3 mobile app calls GetUserById which runs INNER JOIN user_companies.
                //  If no user_companies row exists, the endpoint throws 404, blocking login.
                //  The company is sourced from the visitor_management_checks JSON (Companies
                //  module-association check). On a repeat visitor the EXISTS check skips the
                //  insert (the unique-index on user_companies would reject a duplicate row).
                resolvedFields.TryGetValue("source_record_id", out var vmRecordIdStr);

                // Uses the same source_record_id as the returning-visitor check, read a second
                // time. A missing or non-positive id skips the company step silently, and no
                // warning is logged.
                if (int.TryParse(vmRecordIdStr, out var visitorId) && visitorId > 0)
                {
                    var companyId = await ExtractCompanyIdFromSourceChecksAsync(visitorId).ConfigureAwait(false);
                    if (companyId.HasValue && companyId.Value > 0)
                    {
                        // The lookup is by user and organisation, not by company, so each user
                        // keeps at most one company link per organisation here. A different
                        // company updates that link and does not add a second one.
                        var existingUserCompany = usersRepo.GetUserCompanyRecordBy(userId, orgId);
                        if (existingUserCompany is null)
                        {
                            usersRepo.InsertCompanyRecord(userId, orgId, companyId.Value);
                            _logger.Information("[VisitorUser] Linked user {UserId} to company {CompanyId}.", userId, companyId.Value);
                        }
                        else if (existingUserCompany.CompanyId != companyId.Value)
                        {
                            // Returning visitor — refresh the company link if the company has
                            // changed since the user was last linked. Otherwise keep the
                            // existing (correct) linkage.
                            usersRepo.UpdateCompanyRecord(userId, orgId, companyId.Value);
                            _logger.Information(
                                "[VisitorUser] Updated user {UserId} company from {OldCompanyId} to {CompanyId}.",
                                userId, existingUserCompany.CompanyId, companyId.Value);
                        }
                    }
                    else
                    {
                        _logger.Warning(
                            "[VisitorUser] No 'Companies' module-association found in visitor checks for VisitorId={VisitorId}; user_companies row skipped. GetUserById will 404 until this is set.",
                            visitorId);
                    }
                }

                _logger.Information(
                    "[VisitorUser] User {UserId} ready for OrgId={OrgId}, SiteId={SiteId} with ACM roles [{Roles}] (repeatVisitor={IsRepeatVisitor}).",
                    userId, orgId, siteId, string.Join(",", resolvedAcmRoleIds), isReturningVisitor);

                // ─── 8. Enrol in default courses ───
                await EnrolInDefaultCoursesAsync(coursesRepo, defaultBatches, userId, orgId, siteId).ConfigureAwait(false);

                // ─── 9. Back-fill visitor_management.visitor_user_id on the source record ───
                // This closes the returning-visitor detection loop: future webhooks for the
                // same VM record will see visitor_user_id populated and reuse the user.
                if (int.TryParse(vmRecordIdStr, out var visitorVmId) && visitorVmId > 0)
                {
                    // The SQL writes only when visitor_user_id is still null or 0, so a re-run
                    // never overwrites a user id that is already linked.
                    await BackFillVisitorUserIdAsync(visitorVmId, userId, orgId).ConfigureAwait(false);
                }

                // This id is returned for both a new and a reused user. Any exception in the steps
                // above is logged and gives null, but rows already inserted stay in place.
                return userId;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[VisitorUser] Unexpected error for OrgId={OrgId}", orgId);
                return null;
            }
        }

        // ─── Course Enrolment ───────────────────────────────────────────────────────

        /// <summary>
        /// Enrols the visitor into the given default course batches.
        /// Batches the user is already enrolled in with Completed status are reset
        /// to Planned, their prior quiz attempts deactivated and their results cleared
        /// so the visitor can re-take the course. Batches the user is not yet enrolled
        /// in get new participant rows. Failures are logged and not rethrown.
        /// </summary>
        private async Task EnrolInDefaultCoursesAsync(
            CoursesRepo coursesRepo,
            List<PwaDefaultCourseBatchDBO> defaultBatches,
            int userId,
            int orgId,
            int siteId)
        {
            try
            {
                // Per-batch enrolment:
                //   - If already enrolled with Completed status → reset to Planned,
                //     deactivate the prior quiz attempt and clear the prior result so
                //     the repeat visitor gets a fresh course.
                //   - If not enrolled at all → create a new batch_participants row.
                var existingBatchIds = coursesRepo.GetUserBatchIds(userId);

                // Only batches the user is already in are checked for a reset. Those batches are
                // left out of the new participant rows below, which avoids duplicate rows.
                var batchesToReEnrol = defaultBatches
                    .Where(b => existingBatchIds.Contains(b.TrainingBatchId))
                    .Select(b => b.TrainingBatchId)
                    .ToList();

                foreach (var batchId in batchesToReEnrol)
                {
                    var currentStatus = await coursesRepo.GetParticipantCourseStatusAsync(userId, batchId).ConfigureAwait(false);
                    // Only an exact, case-sensitive match on the enum name "Completed" triggers a
                    // reset. Any other status on an existing enrolment is left alone.
                    if (string.Equals(currentStatus, ParticipantCourseStatus.Completed.ToString(), StringComparison.Ordinal))
                    {
                        // Reset to Planned — visitor gets a fresh course.
                        coursesRepo.UpdateParticipantCourseStatus(userId, batchId, ParticipantCourseStatus.Planned, DateTime.UtcNow, userId);

                        // Mark the previous quiz attempt(s) as inactive so no stale
                        // quiz remains active when the visitor begins a new cycle.
                        coursesRepo.DeactivateParticipantQuizzes(userId, batchId, DateTime.UtcNow, userId);

                        coursesRepo.UpdateParticipantResult(userId, batchId, null, null, DateTime.UtcNow, userId);

                        _logger.Information(
                            "[VisitorUser] Repeat visitor {UserId} already Completed batch {BatchId}; reset to Planned, deactivated prior quiz attempt(s), and cleared prior result/marks for re-take.",
                            userId, batchId);
                    }
                }

                var participantList = defaultBatches
                    .Where(b => !existingBatchIds.Contains(b.TrainingBatchId))
                    .Select(b => new BatchParticipantsDBO
                    {
                        BatchId = b.TrainingBatchId,
                        UserId = userId,
                        ParticipantCourseStatus = ParticipantCourseStatus.Planned.ToString(),
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        Status = 1,
                        CreatedBy = userId,
                        ModifiedBy = userId
                    })
                    .ToList();

                // If every default batch is already enrolled, the bulk insert is skipped and only
                // the info line is logged.
                if (!participantList.Any())
                {
                    _logger.Information(
                        "[VisitorUser] User {UserId} is already enrolled in all default batches for OrgId={OrgId}, SiteId={SiteId}. Skipping course enrolment.",
                        userId, orgId, siteId);
                    return;
                }

                    coursesRepo.BulkAddBatchParticipants(participantList);
                    _logger.Information("[VisitorUser] Enrolled user {UserId} in {Count} default batch(es).", userId, participantList.Count);
            }
            catch (Exception ex)
            {
                // The exception is swallowed so the caller can still back-fill and return the user
                // id.
                _logger.Error(ex, "[VisitorUser] Course enrolment failed for UserId={UserId}, OrgId={OrgId}.", userId, orgId);
            }
        }

        // ─── Visitor back-fill ──────────────────────────────────────────────────────

        /// <summary>
        /// Writes the <c>users.id</c> onto the source <c>visitor_management</c> row's
        /// <c>visitor_user_id</c> column, only when that column is still empty.
        /// Failures are logged as warnings and do not block the caller.
        /// </summary>
        private async Task BackFillVisitorUserIdAsync(int visitorId, int visitorUserId, int orgId)
        {
            try
            {
                using var conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
            UPDATE visitor_management
               SET visitor_user_id = @UserId,
                   modified_on = UTC_TIMESTAMP()
             WHERE id = @VisitorId
               AND organisation_id = @OrgId
               AND (visitor_user_id IS NULL OR visitor_user_id = 0);";

                using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@UserId", visitorUserId);
                cmd.Parameters.AddWithValue("@VisitorId", visitorId);
                cmd.Parameters.AddWithValue("@OrgId", orgId);

                var rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                _logger.Information(
                    "[VisitorUser] Back-fill visitor_management.visitor_user_id: visitorId={VisitorId} userId={UserId} rowsAffected={Rows}",
                    visitorId, visitorUserId, rows);
            }
            catch (Exception ex)
            {
                // Logged as a warning only. If the back-fill fails, the user is still returned,
                // and a later webhook will not take the reuse path based on visitor_user_id.
                _logger.Warning(ex,
                    "[VisitorUser] Back-fill failed (non-blocking) for visitorId={VisitorId}, userId={UserId}",
                    visitorId, visitorUserId);
            }
        }

        // ─── Company Extraction ─────────────────────────────────────────────────────

        /// <summary>
        /// Extracts the company id from the active <c>visitor_management_checks</c> rows of
        /// the visitor: the <c>Value</c> of the first check whose
        /// <c>CheckConfiguration.ModuleAssociationConfiguration.targetModule</c> is 'Companies'.
        /// Returns <c>null</c> when no such check exists or the lookup fails.
        /// </summary>
        private async Task<int?> ExtractCompanyIdFromSourceChecksAsync(int visitorId)
        {
            try
            {
                using var conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
            SELECT jt.company_id
            FROM visitor_management_checks vmc,
                 JSON_TABLE(vmc.checks, '$.Sections[*].Checks[*]' COLUMNS (
                     target_module VARCHAR(100) PATH '$.CheckConfiguration.ModuleAssociationConfiguration.targetModule',
                     company_id    INT          PATH '$.Value'
                 )) AS jt
            WHERE vmc.visitor_management_id = @VisitorId
              AND vmc.status = 1
              AND jt.target_module = @CompaniesModuleName
              AND jt.company_id IS NOT NULL
            LIMIT 1;";

                using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@VisitorId", visitorId);
                cmd.Parameters.AddWithValue("@CompaniesModuleName", "Companies");

                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A null or DBNull result means there is no such check, and the caller then logs a
                // warning and skips the company link.
                return result == null || result == DBNull.Value
                    ? null
                    : Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[VisitorUser] Company extraction failed for VisitorId={VisitorId}", visitorId);
                return null;
            }
        }

        // ─── Idempotency helpers ────────────────────────────────────────────────────

        /// <summary>
        /// Looks up the last successful target user ID for this (source-module, source-record, target-module) triple.
        /// Returns <c>null</c> if the webhook has never been processed (typical first-visit path).
        /// Used by <see cref="CreateRecordAsync"/> to short-circuit duplicate INSERTs on repeat-visitor re-fires.
        /// </summary>
        private async Task<int?> GetExistingCreatedUserIdAsync(int srcModuleId, int srcRecordId)
        {
            using var conn = new MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            const string sql = @"
            SELECT target_record_id
            FROM module_trigger_execution_logs
            WHERE source_module_id = @SrcModuleId
              AND source_record_id = @SrcRecordId
              AND target_module_id = @UsersModuleId
              AND execution_status = 'success'
            LIMIT 1";

            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@SrcModuleId", srcModuleId);
            cmd.Parameters.AddWithValue("@SrcRecordId", srcRecordId);
            cmd.Parameters.AddWithValue("@UsersModuleId", _usersModuleId);

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // A null or DBNull scalar means no successful run is logged for this source record, so
            // the caller goes on to create or reuse a user. LIMIT 1 without ORDER BY returns any
            // matching row when several exist.
            return result == null || result == DBNull.Value ? null : Convert.ToInt32(result);
        }
    }
}

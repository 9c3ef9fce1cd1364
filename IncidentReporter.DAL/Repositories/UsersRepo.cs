/*
 * User provisioning and lookups: users, their logins, their organisation membership, ACM roles,
 * incident sites and company. Every method opens a fresh connection through Connect and disposes
 * it on return. No two calls share a transaction, so a sequence of inserts here is not atomic.
 * Insert methods do not check for existing rows. The matching Get methods return null or empty
 * results when nothing exists.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories;

public class UsersRepo
{
    private readonly string _connectionString;

    public UsersRepo(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Returned closed; Dapper opens a closed connection for the call and closes it again.
    /// </summary>
    private MySqlConnection Connect() => new(_connectionString);

    public List<UserAcmRoleDBO> GetUserAcmRoleByUserIdOrgId(int userId, int orgId)
    {
        using var conn = Connect();
        // Ordered by id, so callers see roles in the order they were granted.
        return conn.Query<UserAcmRoleDBO>(
            "SELECT acm_role_id AS AcmRoleId FROM user_acm_roles WHERE user_id = @UserId AND organisation_id = @OrgId ORDER BY id",
            new { UserId = userId, OrgId = orgId }).ToList();
    }

    /// <summary>The user's name and photo, for a user who belongs to the organisation.</summary>
    public async Task<UserOrganisationDBO?> GetUserDetailsAsync(int userId, int orgId)
    {
        using var conn = Connect();
        // CONCAT_WS skips NULL parts. For example, first "Ana" and last NULL gives "Ana". When
        // both names are NULL or blank, the trimmed text is empty, NULLIF turns it into NULL, and
        // user_name is used. Returns null when the user is not linked to the organisation.
        return await conn.QueryFirstOrDefaultAsync<UserOrganisationDBO>(
            @"SELECT uo.organisation_id AS OrganisationId, uo.user_id AS UserId, uo.user_login_id AS UserLoginId,
                     COALESCE(NULLIF(TRIM(CONCAT_WS(' ', u.first_name, u.last_name)), ''), u.user_name) AS DisplayName,
                     u.photo AS Photo
              FROM user_organisation uo JOIN users u ON u.id = uo.user_id
              WHERE uo.user_id = @UserId AND uo.organisation_id = @OrgId",
            new { UserId = userId, OrgId = orgId });
    }

    /// <summary>The organisation's default visitor roles.</summary>
    public List<int> GetAcmRoleIdByOrgId(int orgId)
    {
        using var conn = Connect();
        // Only rows with status 1 count; the list is empty when none do.
        return conn.Query<int>(
            "SELECT acm_role_id FROM pwa_qrcode_default_roles WHERE organisation_id = @OrgId AND status = 1 ORDER BY id",
            new { OrgId = orgId }).ToList();
    }

    /// <summary>0 when the code is unknown.</summary>
    public int GetCountryIdByCountryCode(string countryCode)
    {
        using var conn = Connect();
        // The code is trimmed before matching, so " AB " finds "AB".
        return conn.ExecuteScalar<int?>(
            "SELECT id FROM countries WHERE country_code = @CountryCode LIMIT 1", new { CountryCode = countryCode.Trim() }) ?? 0;
    }

    /// <summary>Returns the new users.id.</summary>
    public int InsertAllTypeUser(UserDBO user)
    {
        using var conn = Connect();
        // Both statements run in one command on the same connection. LAST_INSERT_ID is per
        // connection, so it returns this insert's id. The stored user_name is first and last name
        // joined and trimmed, for example "Ana " becomes "Ana". Any UserName already on the object
        // is not used.
        return conn.ExecuteScalar<int>(
            @"INSERT INTO users (user_name, first_name, last_name, mobile_number, country_code, country_id, user_uid)
              VALUES (@UserName, @FirstName, @LastName, @MobileNumber, @CountryCode, @CountryId, @UserUid);
              SELECT LAST_INSERT_ID();",
            new
            {
                UserName = $"{user.FirstName} {user.LastName}".Trim(),
                user.FirstName,
                user.LastName,
                user.MobileNumber,
                user.CountryCode,
                user.CountryId,
                user.UserUid
            });
    }

    /// <summary>The user's existing login at the organisation, if any.</summary>
    public UserLoginDBO? GetUserLoginRecordByEmail(int userId, int orgId)
    {
        using var conn = Connect();
        // Matches on user and organisation only. When there are several logins, the oldest by id
        // is returned.
        return conn.QueryFirstOrDefault<UserLoginDBO>(
            @"SELECT id AS Id, user_id AS UserId, organisation_id AS OrganisationId, user_uid AS UserUid
              FROM user_logins WHERE user_id = @UserId AND organisation_id = @OrgId ORDER BY id LIMIT 1",
            new { UserId = userId, OrgId = orgId });
    }

    /// <summary>Returns the new user_logins.id.</summary>
    public int InsertUserLoginDetails(UserLoginDBO login)
    {
        using var conn = Connect();
        // The DBO itself is the parameter object, so its property names must match the
        // placeholders.
        return conn.ExecuteScalar<int>(
            @"INSERT INTO user_logins (user_id, organisation_id, user_uid) VALUES (@UserId, @OrganisationId, @UserUid);
              SELECT LAST_INSERT_ID();", login);
    }

    public UserOrganisationDBO? GetUserOrganisationByUserAndOrgId(int userId, int orgId)
    {
        using var conn = Connect();
        // Null when the user has no membership row in the organisation.
        return conn.QueryFirstOrDefault<UserOrganisationDBO>(
            @"SELECT organisation_id AS OrganisationId, user_id AS UserId, user_login_id AS UserLoginId,
                     is_active AS IsActive, is_portal_user AS IsPortalUser
              FROM user_organisation WHERE user_id = @UserId AND organisation_id = @OrgId",
            new { UserId = userId, OrgId = orgId });
    }

    /// <summary>The enum columns hold the member names.</summary>
    public void InsertUserOrganisation(UserOrganisationDBO userOrganisation)
    {
        using var conn = Connect();
        conn.Execute(
            @"INSERT INTO user_organisation
                (user_id, organisation_id, user_login_id, role, user_type, verification_status, user_creation_source, is_active, is_portal_user)
              VALUES (@UserId, @OrganisationId, @UserLoginId, @Role, @UserType, @VerificationStatus, @UserCreationSource, @IsActive, @IsPortalUser)",
            new
            {
                userOrganisation.UserId,
                userOrganisation.OrganisationId,
                userOrganisation.UserLoginId,
                Role = userOrganisation.Role.ToString(),
                UserType = userOrganisation.UserType.ToString(),
                VerificationStatus = userOrganisation.VerificationStatus.ToString(),
                UserCreationSource = userOrganisation.UserCreationSource.ToString(),
                userOrganisation.IsActive,
                userOrganisation.IsPortalUser
            });
    }

    public UserAcmRoleDBO? GetUserAcmRoleByUserIdRoleIdOrgId(int userId, int acmRoleId, int orgId)
    {
        using var conn = Connect();
        // Null when the user lacks that role in the organisation. InsertUserAcmRole does not check
        // this itself.
        return conn.QueryFirstOrDefault<UserAcmRoleDBO>(
            @"SELECT acm_role_id AS AcmRoleId FROM user_acm_roles
              WHERE user_id = @UserId AND acm_role_id = @AcmRoleId AND organisation_id = @OrgId",
            new { UserId = userId, AcmRoleId = acmRoleId, OrgId = orgId });
    }

    public void InsertUserAcmRole(int userId, int acmRoleId, int orgId)
    {
        using var conn = Connect();
        conn.Execute("INSERT INTO user_acm_roles (user_id, acm_role_id, organisation_id) VALUES (@UserId, @AcmRoleId, @OrgId)",
            new { UserId = userId, AcmRoleId = acmRoleId, OrgId = orgId });
    }

    public List<int> GetExistingLocationIdsByUserId(int userId)
    {
        using var conn = Connect();
        // Not filtered by organisation: the ids of all the user's incident sites are returned.
        return conn.Query<int>("SELECT location_id FROM user_incident_sites WHERE user_id = @UserId", new { UserId = userId }).ToList();
    }

    public void InsertIncidentSites(int siteId, int userId)
    {
        using var conn = Connect();
        conn.Execute("INSERT INTO user_incident_sites (user_id, location_id) VALUES (@UserId, @SiteId)",
            new { UserId = userId, SiteId = siteId });
    }

    public UserCompanyDBO? GetUserCompanyRecordBy(int userId, int orgId)
    {
        using var conn = Connect();
        // Returns the first matching row, or null.
        return conn.QueryFirstOrDefault<UserCompanyDBO>(
            "SELECT company_id AS CompanyId FROM user_companies WHERE user_id = @UserId AND organisation_id = @OrgId",
            new { UserId = userId, OrgId = orgId });
    }

    public void InsertCompanyRecord(int userId, int orgId, int companyId)
    {
        using var conn = Connect();
        conn.Execute("INSERT INTO user_companies (user_id, organisation_id, company_id) VALUES (@UserId, @OrgId, @CompanyId)",
            new { UserId = userId, OrgId = orgId, CompanyId = companyId });
    }

    /// <summary>
    /// Changes every row for the user and organisation and does nothing when there is none.
    /// GetUserCompanyRecordBy tells whether to call this or InsertCompanyRecord.
    /// </summary>
    public void UpdateCompanyRecord(int userId, int orgId, int companyId)
    {
        using var conn = Connect();
        conn.Execute("UPDATE user_companies SET company_id = @CompanyId WHERE user_id = @UserId AND organisation_id = @OrgId",
            new { UserId = userId, OrgId = orgId, CompanyId = companyId });
    }
}

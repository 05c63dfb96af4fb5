/*
 * Reads and writes a user's per-organisation data through Dapper over a MySQL connection: QR code
 * image and PDF paths, profile and company details, organisation ownership, login history, KPIs,
 * role-filtered user lists, job designations and associated photos. Every method follows the same
 * pattern. It marks isOpened, calls OpenConnection, runs one or more statements on the shared
 * _conn field, and calls CloseConnection(isOpened) in a finally block. The upsert methods and the
 * bulk photo insert run several statements on that one connection, so their follow-up statements
 * see the earlier ones' effects. Updates return affected-row counts, and lookups return null,
 * false or an empty list when nothing matches.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        public int UpdateUserSiteForQrCode(string Qrcodeimage, int userId, int orgId)
        {
            // Stays false if OpenConnection throws, so CloseConnection is told this call opened
            // nothing; once assigned, the finally block runs CloseConnection even when Execute
            // throws.
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();
                sb.Append(@"UPDATE user_organisation
                       SET qr_code_png_path = @UserQrCodeImage
                       WHERE user_id = @UserId
                       AND organisation_id = @OrgId");

                isOpened = OpenConnection();
                // Returns the number of rows Execute reports, so 0 means no user_organisation row
                // matched this user and organisation pair and nothing was created.
                return _conn.Execute(sb.ToString(), new { UserQrCodeImage = Qrcodeimage, UserId = userId, OrgId = orgId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string> GetUserQrCodePath(int userId, int orgId)
        {
            var isOpened = false;
            try
            {

                var sb = new StringBuilder();
                sb.Append(@"SELECT qr_code_png_path 
                       FROM user_organisation 
                       WHERE user_id = @UserId AND organisation_id = @OrgId");

                isOpened = OpenConnection();
                // Yields null both when no membership row exists and when qr_code_png_path is
                // NULL; callers cannot tell the two cases apart from the result.
                return await _conn.QueryFirstOrDefaultAsync<string>(sb.ToString(), new { UserId = userId, OrgId = orgId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdateUserForQrPdfPath(int userId, int orgId, string UserQrCodePdf)
        {
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();
                sb.Append(@"UPDATE user_organisation
                       SET qr_code_pdf_path = @QrCodePdf
                       WHERE user_id = @Id
                       AND organisation_id = @OrgId");

                isOpened = OpenConnection();
                // Same pairing rule as the PNG path update, but writes qr_code_pdf_path. The C#
                // parameter userId is bound under the name Id to match @Id in the SQL.
                return _conn.Execute(sb.ToString(), new { QrCodePdf = UserQrCodePdf, Id = userId, OrgId = orgId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<UserDBO> GetUserDetails(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                // The inner join requires a membership in the organisation. The left joins keep
                // the user when there is no company link or the company is not active, in which
                // case CompanyName maps to null.
                var selectCommand = @"
                SELECT 
                u.id as Id,
                u.first_name as FirstName,
                u.last_name as LastName,
                u.father_name as FatherName,
                u.display_name as DisplayName,
                pc.company_name as CompanyName
                FROM users AS u
                JOIN user_organisation uo ON uo.user_id = u.id
                LEFT JOIN user_companies puc ON puc.user_id = u.id AND puc.organisation_id = uo.organisation_id
                LEFT JOIN ptw_companies pc ON pc.id = puc.ptw_company_id AND 
                    pc.status = @Status AND pc.is_active = @Status
                WHERE uo.organisation_id = @orgId 
                AND uo.user_id = @userId";

                isOpened = OpenConnection();
                // One Status value is bound to both pc.status and pc.is_active, so a company
                // counts only when both columns equal RecordStatus.Active.
                var pars = new { userId, orgId, Status = RecordStatus.Active };
                // A user linked to several companies in the organisation yields several rows, and
                // FirstOrDefault keeps whichever row comes back first. No matching membership
                // gives null.
                return (await _conn.QueryAsync<UserDBO>(selectCommand, pars)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<UserDBO> GetUsersWithoutQRCode()
        {
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();
                // The query has no WHERE clause and no test on the QR code columns, so it returns
                // one row for every user_organisation membership. A user in two organisations
                // appears twice, each with its own OrganisationId.
                sb.Append(@"SELECT 
                            u.id AS Id,
                            u.first_name AS FirstName,
                            u.last_name AS LastName,
                            u.father_name AS FatherName,
                            u.display_name AS DisplayName,
                            uo.organisation_id AS OrganisationId,
                            pc.company_name AS CompanyName
                            FROM users AS u
                            JOIN user_organisation uo ON uo.user_id = u.id
                            LEFT JOIN user_companies puc ON puc.user_id = u.id 
                                AND puc.organisation_id = uo.organisation_id
                            LEFT JOIN ptw_companies pc ON pc.id = puc.ptw_company_id AND
                                pc.status = @Status AND pc.is_active = @Status
                            ;");

                var pars = new { Status = RecordStatus.Active };
                isOpened = OpenConnection();
                // buffered: true loads all rows before ToList, so the reader is finished before
                // CloseConnection runs in the finally block.
                return _conn.Query<UserDBO>(sb.ToString(), pars, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<PortalUsersDTO>> GetAllPortalUsersByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                // Filters on role id 2 and on active membership flags (is_active = 1, status = 1).
                // Results are sorted by display name for direct use in a list.
                var selectCommand = @"
                SELECT uo.user_id AS UserId, u.display_name AS UserName
                FROM user_organisation uo
                INNER JOIN users u ON uo.user_id = u.id
                WHERE uo.organisation_id = @orgId
                AND uo.role_id = 2
                AND uo.is_active = 1
                AND uo.status = 1
                ORDER BY u.display_name ASC";

                var pars = new { orgId };
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<PortalUsersDTO>(selectCommand, pars)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public UserDBO GetOrganisationOwner(int currentUserId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Excludes the caller and picks the owner row with the lowest organisation_owners
                // id, so the earliest active owner other than currentUserId wins.
                var selectCommand = @"
                   SELECT u.id AS Id,
                   u.first_name AS FirstName,
                   u.last_name AS LastName,
                   u.display_name AS DisplayName,
                   u.email AS Email,
                   u.status AS Status
                   FROM users AS u
                   INNER JOIN organisation_owners AS oo ON oo.user_id = u.id
                   WHERE oo.organisation_id = @orgId 
                   AND u.status = 1
                   AND oo.status = 1
                   AND oo.user_id != @currentUserId
                   ORDER BY oo.id ASC";

                isOpened = OpenConnection();
                var pars = new { orgId, currentUserId };
                // Returns null when the caller is the only active owner or when the organisation
                // has no active owner row.
                return _conn.Query<UserDBO>(selectCommand, pars, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public bool IsUserOwnerOfOrganisation(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Unlike GetOrganisationOwner, this checks only the user's status and not
                // oo.status, so an owner row with any status counts as long as the user is active.
                var selectCommand = @"
                SELECT COUNT(1) 
                FROM organisation_owners oo
                INNER JOIN users u ON oo.user_id = u.id
                WHERE oo.user_id = @userId 
                AND oo.organisation_id = @orgId
                AND u.status = @activeStatus";

                // The enum is cast to int here, while other methods pass RecordStatus values
                // directly as parameters.
                var pars = new { userId, orgId, activeStatus = (int)RecordStatus.Active };

                isOpened = OpenConnection();
                // COUNT(1) is never null, so ExecuteScalar<int> always has a value; any count
                // above zero, including duplicate owner rows, gives true.
                return _conn.ExecuteScalar<int>(selectCommand, pars) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int InsertOrgOwner(int orgOwner, int orgId, int userId)
        {
            var result = 0;
            var isOpened = false;
            try
            {
                // orgOwner becomes the owner's user_id and userId becomes created_by. The creation
                // time comes from the database clock in UTC rather than from the application.
                var insertCommand = @"
                INSERT INTO organisation_owners (organisation_id, user_id, created_on, created_by)
                VALUES (@OrgId, @OrgOwner, UTC_TIMESTAMP(), @UserId);";

                var pars = new { OrgId = orgId, OrgOwner = orgOwner, UserId = userId };
                isOpened = OpenConnection();
                result = _conn.Execute(insertCommand, pars);
            }
            finally
            {
                CloseConnection(isOpened);
            }
            // Holds the affected-row count from Execute, normally 1. It stays 0 only if the method
            // exits by exception, which propagates past the finally block and never reaches this
            // return.
            return result;
        }

        public async Task<UserHistoryDTO> GetUserHistoryByUserId(int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Left-joins active devices, so a history row with two active devices produces two
                // rows sharing the same history columns. A history row with no device produces one
                // row with null device columns.
                var query = @"
                SELECT 
                uh.last_signed_app AS LastSignedApp,
                uh.last_opened_app AS LastOpenedApp,
                uh.last_signed_portal AS LastSignedPortal,
                uh.portal_version AS PortalVersion,
                uh.app_version AS AppVersion,
                uh.last_action_app AS LastActionApp,
                uh.last_action_portal AS LastActionPortal,
                uh.last_login_ip AS LastLoginIp,
                ud.manufacturer AS Manufacturer,
                ud.model AS Model,
                ud.version AS Version
                FROM 
                user_history uh
                LEFT JOIN 
                user_devices ud ON uh.user_id = ud.user_id AND ud.status = 1
                WHERE 
                uh.user_id = @UserId";

                var pars = new { UserId = userId };

                UserHistoryDTO userHistory = null;
                // Dapper splits each row at the Manufacturer column: the columns before it build a
                // UserHistoryDTO and the columns from it onward build a DeviceDTO.
                await _conn.QueryAsync<UserHistoryDTO, DeviceDTO, UserHistoryDTO>(
                    query,
                    (userHistoryDto, device) =>
                    {
                        // Only the first row's UserHistoryDTO is kept and later duplicates are
                        // dropped. With rows (H, D1) and (H, D2) the result is one H whose Devices
                        // list is [D1, D2].
                        if (userHistory == null)
                        {
                            userHistory = userHistoryDto;
                            userHistory.Devices = new List<DeviceDTO>();
                        }
                        // Skips the device when Dapper maps none for a row, which leaves Devices
                        // as an empty list instead of adding a null entry.
                        if (device != null)
                        {
                            userHistory.Devices.Add(device);
                        }
                        return userHistory;
                    }, pars, splitOn: "Manufacturer");
                // The callback assigns userHistory only when at least one row comes back, so a
                // user with no history row gets null.
                return userHistory;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public void UpdateLastSignedApp(int userId, string loginIp)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var pars = new { userId, lastSignedApp = DateTime.UtcNow, loginIp };
                // Upsert in two steps: the UPDATE runs first, and only if it reports zero rows
                // does the INSERT create the user's history row. The user is recorded as its own
                // creator.
                if (_conn.Execute(@"
                UPDATE user_history 
                SET last_signed_app = @lastSignedApp,
                last_login_ip = COALESCE(@loginIp, last_login_ip)
                WHERE user_id = @userId", pars) == 0)
                {
                    _conn.Execute(@"
                INSERT INTO user_history (user_id, last_signed_app, last_login_ip, created_by)
                VALUES (@userId, @lastSignedApp, @loginIp, @userId)", pars);
                }

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public void UpdateUsersHistory(int userId, string portalVersion, string loginIp)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var pars = new { userId, lastSignedPortal = DateTime.UtcNow, portalVersion, loginIp };
                // Same update-then-insert upsert as UpdateLastSignedApp, but for portal sign-ins.
                // Here a null loginIp overwrites last_login_ip with NULL, because no COALESCE is
                // applied.
                if (_conn.Execute(@"
                UPDATE user_history 
                SET last_signed_portal = @lastSignedPortal,
                portal_version = @portalVersion,
                last_login_ip = @loginIp
                WHERE user_id = @userId", pars) == 0)
                {
                    _conn.Execute(@"
                INSERT INTO user_history
                (user_id, last_signed_portal, portal_version, last_login_ip, created_by)
                VALUES (@userId, @lastSignedPortal, @portalVersion, @loginIp, @userId)", pars);
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<UserKpiFlatDTO>> GetUserKPIsByUserIdAndOrgId(int userId, int orgId, int kpiMasterId)
        {
            var isOpened = false;
            try
            {
                // All four joined tables must have the active status, so a KPI whose config,
                // master or lookup entry is inactive is left out. Results are also limited to the
                // single KPI master given by kpiMasterId.
                var selectCommand = @"SELECT 
                                     uk.user_id AS UserId,
                                     uk.start_date AS StartDate,
                                     uk.end_date AS EndDate,
                                     m.kpi_master_name AS KpiMasterName,
                                     ul.id AS LookupId,
                                     ul.unit AS Unit,
                                     ul.description AS Description,
                                     uk.expected_numbers AS ExpectedNumber,
                                     uk.achieved_number AS AchievedNumber,
                                     uk.achieved_rating AS Rating
                                 FROM user_kpis uk
                                 JOIN user_kpi_master_config c ON uk.user_kpi_master_config_id = c.id
                                 JOIN user_kpi_master m ON c.user_kpi_master_id = m.id
                                 JOIN user_kpi_master_lookup ul ON uk.user_kpi_master_lookup_id = ul.id
                                 WHERE uk.status = @Status AND c.status = @Status AND m.status = @Status AND ul.status = @Status
                                   AND uk.organisation_id = @OrgId AND uk.user_id = @UserId and m.id = @KpiMasterId;";

                var pars = new { UserId = userId, OrgId = orgId, KpiMasterId = kpiMasterId, Status = RecordStatus.Active };

                isOpened = OpenConnection();
                // Returns flat rows, one per KPI entry, with the master name and lookup unit
                // repeated on each row; an empty list means no active match.
                return (await _conn.QueryAsync<UserKpiFlatDTO>(selectCommand, pars)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task UpdateUserKPIs(List<UserKpiDBO> KPI)
        {
            var isOpened = false;
            try
            {
                // The WHERE clause also requires user_id and organisation_id to match, so an Id
                // that belongs to another user or organisation updates nothing.
                var updateCommand = @"UPDATE user_kpis 
                                 SET expected_numbers = @ExpectedNumbers,
                                     start_date = @StartDate, 
                                     end_date = @EndDate, 
                                     modified_on = @ModifiedOn, 
                                     modified_by = @ModifiedBy 
                                  WHERE id = @Id AND
                                        user_id = @UserId AND
                                        organisation_id = @OrganisationId";
                isOpened = OpenConnection();
                // Passing a list makes Dapper execute the UPDATE once per element, binding each
                // UserKpiDBO's properties by name. The affected-row total is discarded.
                await _conn.ExecuteAsync(updateCommand, KPI);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task DeleteUserKPIs(List<int> KpiIds, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                // This is a soft delete: rows remain in the table and only their status is set to
                // RecordStatus.Inactive, stamped with the UTC time and the acting user.
                var updateCommand = @"UPDATE user_kpis 
                                SET status = @Status, 
                                    modified_on = @ModifiedOn, 
                                    modified_by = @ModifiedBy 
                                WHERE id IN @KpiIds";

                var parameters = new { KpiIds, ModifiedOn = DateTime.UtcNow, modifiedBy, Status = RecordStatus.Inactive };

                isOpened = OpenConnection();
                // Dapper expands @KpiIds into one parameter per list element before the statement
                // runs.
                await _conn.ExecuteAsync(updateCommand, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<UserDropDownDTO>> GetUsersByOrganisationIdRoleIds(int orgId, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();

                // GROUP BY collapses the rows of a user who holds several of the requested roles
                // into one entry. Ordering uses first_name even though only display_name is
                // returned.
                sb.Append(@"SELECT 
                               u.id AS UserId,
                               u.display_name AS DisplayName
                            FROM users u
                            INNER JOIN user_organisation uo ON uo.user_id = u.id
                            WHERE uo.organisation_id = @orgId
                              AND uo.role_id IN @roleIds
                              AND u.status = 1
                              AND uo.status = 1
                            GROUP BY u.id, u.display_name
                            ORDER BY u.first_name ASC;");
                var pars = new { orgId, roleIds };
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<UserDropDownDTO>(sb.ToString(), pars)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<KeyValuePair<int, string>> GetUserNamesWithIds(List<int> userIds)
        {
            var isOpened = false;
            try
            {
                var query = "SELECT id, display_name FROM users WHERE id IN @userIds";

                var parameters = new { userIds };
                isOpened = OpenConnection();
                // The query is untyped, so each row is dynamic and cast to int and string by
                // column name. Ids with no matching user are simply absent, and the output order
                // is not tied to the order of userIds.
                return _conn.Query(query, parameters, buffered: true)
                               .Select(x => new KeyValuePair<int, string>((int)x.id, (string)x.display_name))
                               .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> GetJobDesignationsByUserIdAndOrganisationId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT job_designation_id 
                                 FROM ptw_user_job_designations 
                                 WHERE user_id = @userId 
                                 AND organisation_id = @orgId";

                var parameters = new { userId, orgId };
                isOpened = OpenConnection();
                // Returns only the designation ids, possibly empty; duplicates in the table are
                // returned as duplicates.
                return _conn.Query<int>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> BulkInsertUserMultiplePhotos(List<UserMultiplePhotosDBO> userMultiplePhotos)
        {
            // An empty list returns early without opening a connection. A null list throws from
            // Any before the try block starts.
            if (!userMultiplePhotos.Any())
            {
                return new List<int>();
            }
            var isOpened = false;
            var insertedIds = new List<int>();
            try
            {
                isOpened = OpenConnection();

                var insertQuery = @"INSERT INTO user_associated_photos 
                               (user_id, user_image_path, status, created_by, modified_by, created_on, modified_on)
                               VALUES ";

                // Builds a single multi-row INSERT. Each row gets its own numbered parameter names
                // (UserId0, UserId1, ...) so that the values of different rows do not collide in
                // one DynamicParameters set.
                var valuesClauses = new List<string>();
                var parameters = new DynamicParameters();
                var index = 0;
                foreach (var userMultiplePhoto in userMultiplePhotos)
                {
                    valuesClauses.Add($"(@UserId{index}, @UserImagePath{index}, @Status{index}, @CreatedBy{index}, @ModifiedBy{index}, @CreatedOn{index}, @ModifiedOn{index})");
                    parameters.Add($"UserId{index}", userMultiplePhoto.UserId);
                    parameters.Add($"UserImagePath{index}", userMultiplePhoto.UserImagePath);
                    parameters.Add($"Status{index}", userMultiplePhoto.Status);
                    parameters.Add($"CreatedBy{index}", userMultiplePhoto.CreatedBy);
                    // ModifiedBy and ModifiedOn are filled from CreatedBy and CreatedOn, so new
                    // rows start with matching created and modified stamps.
                    parameters.Add($"ModifiedBy{index}", userMultiplePhoto.CreatedBy);
                    parameters.Add($"CreatedOn{index}", userMultiplePhoto.CreatedOn);
                    parameters.Add($"ModifiedOn{index}", userMultiplePhoto.CreatedOn);
                    index++;
                }
                insertQuery += string.Join(", ", valuesClauses) + ";";
                _conn.Execute(insertQuery, parameters);

                // MySQL's LAST_INSERT_ID() after a multi-row INSERT returns the id of the first
                // row in that statement, not the last. The two queries below then read the ids
                // from that value up to the number of rows in this batch.
                var lastInsertedId = _conn.ExecuteScalar<int>("SELECT LAST_INSERT_ID();");
                // Exclusive upper bound of the id range. For 3 photos with a first id of 100, this
                // gives 103, and the queries read ids 100, 101 and 102.
                var upperBoundId = lastInsertedId + userMultiplePhotos.Count;
                var idCount = _conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM user_associated_photos WHERE id >= {lastInsertedId} AND id < @UpperBoundId;", new { UpperBoundId = upperBoundId });
                // The count serves as a guard: when no rows fall in the range, the id query is
                // skipped and an empty list is returned.
                if (idCount > 0)
                {
                    var idQuery = $"SELECT id FROM user_associated_photos WHERE id >= {lastInsertedId} AND id < @UpperBoundId ORDER BY id ASC;";
                    insertedIds = _conn.Query<int>(idQuery, new { UpperBoundId = upperBoundId }, buffered: true).ToList();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
            // Ids come back in ascending order, which is the same order as the input list only if
            // the batch received consecutive ids in row order.
            return insertedIds;
        }
    }
}

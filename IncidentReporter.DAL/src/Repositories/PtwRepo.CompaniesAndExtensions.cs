/*
 * Reads and writes permit-to-work data in MySQL through Dapper: permit comments and attachment
 * links, the sites a user is linked to, companies and company types, company users, job
 * designations, extension records and permit status and version updates. Most methods build their
 * SQL and an anonymous parameter object, call OpenConnection, run one command on the shared _conn
 * and call CloseConnection in a finally block with the flag OpenConnection returned. The
 * MySqlTransaction overloads and UpdatePermitToWorkStatus leave the connection as it is. In the
 * extension flow, InsertPtwExtensionTertiaryStatus writes a fresh UID onto the request before
 * UpdatePermitToWorkExtensionDetails copies that UID onto the permit, so the insert has to run
 * first.
 */
using Dapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Get work permit comments that belong to the given permit ids.
        /// </summary>
        /// <param name="permitIds">Permit ids.</param>
        /// <param name="orgId">Organization ID.</param>
        public Dictionary<int, List<string>> GetWorkPermitCommentsByPtwId(List<int> permitIds, int orgId)
        {
            // Keeps only history rows of the permit entity type whose permit belongs to the
            // organisation and is active. The LEFT JOIN on users keeps comments whose author is
            // not found, with DisplayName null. ORDER BY created_on makes each permit's list
            // chronological, because GroupBy keeps source order within a group.
            const string sql = @"SELECT ph.entity_id AS PtwId,
                                       ph.created_on AS CreatedOn,
                                       u.display_name AS DisplayName,
                                       ph.comments AS CommentText
                                FROM ptw_history AS ph
                                LEFT JOIN users u ON ph.created_by = u.id
                                INNER JOIN permit_to_work AS pt ON pt.id = ph.entity_id
                                WHERE ph.entity_type = @EntityType
                                  AND ph.entity_id IN @PermitIds
                                  AND pt.organisation_id = @OrgId
                                  AND pt.status = @Status
                                ORDER BY ph.created_on";

            // Dapper expands the PermitIds list into one parameter per element for the IN clause.
            // Enum values are sent as their underlying numbers.
            var param = new
            {
                PermitIds = permitIds,
                EntityType = PtwEntityType.Ptw,
                OrgId = orgId,
                Status = RecordStatus.Active
            };

            // isOpened starts false, so if OpenConnection throws, CloseConnection in the finally
            // block receives false. The same flag pattern is repeated in most methods below.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Rows are grouped by permit id, and a permit with no matching comments gets no
                // key at all, so callers need TryGetValue or ContainsKey. Each comment becomes
                // "dd-MMM-yyyy - name : text". The invariant culture keeps the month an English
                // three-letter abbreviation whatever the thread culture, so a comment from the
                // fifth of March starts "05-Mar-" followed by the year. A null DisplayName leaves
                // an empty slot before the colon.
                return _conn.Query<PtwCommentDTO>(sql, param)
                    .ToList()
                    .GroupBy(comment => comment.PtwId)
                    .ToDictionary(
                        group => group.Key,
                        group => group
                            .Select(comment => $"{comment.CreatedOn.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)} - {comment.DisplayName} : {comment.CommentText}")
                            .ToList()
                    );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get attachments path from ptw history based on id of the permit to work.
        /// </summary>
        /// <param name="permitToWorkId">ID of the permit to work.</param>
        public List<string> GetPtwHistoryAttachmentsByPtwId(int permitToWorkId)
        {
            // Joins each attachment to its history row and keeps those on the given permit as a
            // permit entity. There is no ORDER BY, so list order follows the database.
            const string sql = @"SELECT pca.path as Path
                         FROM ptw_comment_attachments pca
                         JOIN ptw_history ph ON ph.id = pca.ptw_history_id
                         WHERE ph.entity_id = @PermitToWorkId AND ph.entity_type = @EntityType";

            var param = new
            {
                PermitToWorkId = permitToWorkId,
                EntityType = PtwEntityType.Ptw
            };

            // The base URL is read on every call and must be configured: a null value throws at
            // TrimEnd below.
            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Turns each stored path into an absolute URL: backslashes become forward slashes,
                // and a trailing slash on the base is removed so the join has exactly one slash.
                // For example, a base ending in "/" with path "files\a.png" gives base +
                // "/files/a.png". With no attachments the result is an empty list.
                return _conn.Query<string>(sql, param)
                    .ToList()
                    .Select(path => $"{mediaServerUrl.TrimEnd('/')}/{path.Replace("\\", "/")}")
                    .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get attachments path from several PTW history in a single batched query.
        /// </summary>
        /// <param name="ptwIds">IDs of the permit to works.</param>
        public Dictionary<int, List<string>> GetPtwHistoryAttachments(List<int> ptwIds)
        {
            // Batched form of GetPtwHistoryAttachmentsByPtwId. It uses the same join and filters
            // over a list of permits and also returns the permit id so rows can be grouped.
            const string sql = @"SELECT ph.entity_id as PtwId, pca.path as Path
                         FROM ptw_comment_attachments pca
                         JOIN ptw_history ph ON ph.id = pca.ptw_history_id
                         WHERE ph.entity_id IN @PermitToWorkIds AND ph.entity_type = @EntityType";

            var param = new
            {
                PermitToWorkIds = ptwIds,
                EntityType = PtwEntityType.Ptw
            };

            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Builds URLs the same way as the single-permit method, grouped per permit id.
                // Permits without attachments are absent from the dictionary rather than mapped to
                // an empty list.
                return _conn.Query<PtwAttachmentPathDTO>(sql, param)
                    .ToList()
                    .GroupBy(attachment => attachment.PtwId)
                    .ToDictionary(
                        group => group.Key,
                        group => group
                            .Select(attachment => $"{mediaServerUrl.TrimEnd('/')}/{attachment.Path.Replace("\\", "/")}")
                            .ToList()
                    );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all the accessible site ids for confirmer, issuer.
        /// </summary>
        /// <param name="userId">ID of the user.</param>
        /// <param name="orgId">ID of the organisation.</param>
        public async Task<List<int>> GetAccessibleSiteIdsForUser(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                // A site counts only when three things hold: the user is linked to it through
                // incident_sites, the location has both status and is_active equal to
                // RecordStatus.Active, and the location belongs to the organisation. The status
                // test in WHERE repeats the join condition. The query is the same as in
                // GetUserAssociatedLocation, run asynchronously here.
                string sql = @"SELECT il.id AS site_id 
                         FROM incident_sites inc
                         INNER JOIN incident_locations il ON inc.incident_location_id = il.id AND
                            il.status = @Status AND il.is_active = @Status
                         WHERE inc.user_id = @UserId 
                         AND il.organisation_id = @OrgId 
                         AND il.status = @Status";

                isOpened = OpenConnection();

                var param = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                // Query<int> reads the first column, site_id.
                return (await _conn.QueryAsync<int>(sql, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get company sites.
        /// </summary>
        /// <param name="userId">ID of the user.</param>
        /// <param name="orgId">ID of the organisation.</param>
        public List<int> GetUserAssociatedLocation(int userId, int orgId)
        {
            // Synchronous twin of GetAccessibleSiteIdsForUser with the identical query, so a
            // change to one query belongs in the other as well.
            const string sql = @"SELECT il.id AS site_id 
                         FROM incident_sites inc
                         INNER JOIN incident_locations il ON inc.incident_location_id = il.id AND
                            il.status = @Status AND il.is_active = @Status
                         WHERE inc.user_id = @UserId 
                         AND il.organisation_id = @OrgId 
                         AND il.status = @Status";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Creates a new permit to work checks.
        /// </summary>
        /// <param name="permitToWorkChecksJson">Checks data in JSON format.</param>
        /// <param name="ptwId">ID of the PTW.</param>
        public int CreatePermitToWorkChecks(string permitToWorkChecksJson, int? ptwId)
        {
            // Two statements run in one command. LAST_INSERT_ID is tracked per connection in
            // MySQL, so the SELECT yields the id generated by this INSERT, and ExecuteScalar
            // returns it. A null ptwId is stored as SQL NULL.
            const string sql = @"INSERT INTO ptw_checks(permit_to_work_id,permit_to_work_checks)
                                        VALUES(@PermitToWorkId,@PTWChecks); 
                                 SELECT LAST_INSERT_ID()";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    PermitToWorkId = ptwId,
                    PTWChecks = permitToWorkChecksJson
                };

                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Creates a new company.
        /// </summary>
        /// <param name="company">Company details.</param>
        public int CreateCompany(CompanyDTO company)
        {
            // The caller's DTO is modified in place and ends up carrying the timestamps and Active
            // status. The two UtcNow calls are separate and can differ by a few ticks.
            company.CreatedOn = DateTime.UtcNow;
            company.UpdatedOn = DateTime.UtcNow;
            company.Status = RecordStatus.Active;

            // The company object itself is the parameter source. Dapper binds its CompanyName,
            // OrganisationId, CompanyTypeId, Status, CreatedOn, CreatedBy, UpdatedOn, UpdatedBy
            // and CompanyShortCode, and @Status fills both is_active and status. The new id comes
            // back through LAST_INSERT_ID as in CreatePermitToWorkChecks.
            const string sql = @"INSERT INTO ptw_companies(company_name, organisation_id, company_type_id, is_active, status, created_on, created_by, updated_on, updated_by, short_code)
                                VALUES (@CompanyName, @OrganisationId, @CompanyTypeId, @Status, @Status, @CreatedOn, @CreatedBy, @UpdatedOn, @UpdatedBy, @CompanyShortCode);
                                        SELECT LAST_INSERT_ID();";

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, company);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Checks whether the given company name already exists.
        /// </summary>
        /// <param name="companyName">Company to check.</param>
        /// <param name="orgId">Organisation the company belongs to.</param>
        public bool IsDuplicateCompanyName(string companyName, int orgId)
        {
            // Counts active companies in the organisation with exactly this name. Rows with any
            // other status are ignored, so the name of a company that is no longer active does not
            // count as a duplicate.
            const string sql = @"SELECT COUNT(1) 
                        FROM ptw_companies 
                        WHERE company_name = @CompanyName 
                        AND organisation_id = @OrganisationId
                        AND status = @Status";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    CompanyName = companyName,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };

                // Any count of one or more means the name is taken.
                return _conn.ExecuteScalar<int>(sql, param) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Checks if company name already exists or not for a particular organisation.
        /// </summary>
        /// <param name="ptwCompanyId">ID of the PTW Company.</param>
        /// <param name="orgId">ID of the organisation.</param>
        /// <param name="companyName">Company Name.</param> 
        public string GetCompanyNameById(int ptwCompanyId, int orgId, string companyName)
        {
            // Looks for another active company in the organisation whose name matches, excluding
            // ptwCompanyId itself. Because the match uses LIKE, '%' or '_' in companyName act as
            // wildcards. Query<string> maps only the first column, so short_code is never
            // returned.
            const string sql = @"SELECT c.company_name,
                                c.short_code
                                FROM ptw_companies as c
                                WHERE c.id != @PtwCompanyId AND c.organisation_id = @OrganisationId AND c.company_name LIKE @CompanyName AND c.status = @Status";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    PtwCompanyId = ptwCompanyId,
                    OrganisationId = orgId,
                    CompanyName = companyName,
                    Status = RecordStatus.Active
                };

                // Returns the first matching name, or null when there is none, so a non-null
                // result means another company already uses the name. There is no ORDER BY, so
                // when several companies match, which one is returned is not fixed.
                return _conn.Query<string>(sql, param)
                    .FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all the companies by organisation.
        /// </summary>
        /// <param name="orgId">Organisation ID.</param>
        /// <param name="companyTypeId">Company type id.</param>
        public async Task<List<CompanyDBO>> GetAllCompanyByOrganisationId(int orgId, int companyTypeId)
        {
            // Returns only companies whose status and is_active are both Active. The LEFT JOIN to
            // organisations on default_company_id selects no columns from that table.
            var sql = new StringBuilder(@"SELECT pc.id AS Id,  
                                       pc.company_name AS CompanyName,
                                       pc.short_code AS CompanyShortCode,
                                       pc.organisation_id AS OrganisationId,
                                       pc.company_type_id as CompanyTypeId,
                                       pc.is_active AS IsActive,
                                       pc.status AS Status,
                                       pc.created_on AS CreatedOn,
                                       pc.updated_on AS UpdatedOn,
                                       pc.created_by AS CreatedBy,
                                       pc.updated_by AS UpdatedBy
                                FROM ptw_companies pc
                                LEFT JOIN organisations org ON pc.id = org.default_company_id
                                WHERE pc.organisation_id = @OrgId
                                AND pc.status = @Status AND pc.is_active = @Status ");
            // Filters by type only for positive ids: 0 or a negative value returns every type,
            // while 3 returns only type 3. The leading and trailing spaces keep each appended
            // clause apart from the text before it.
            if (companyTypeId > 0)
            {
                sql.Append(" AND pc.company_type_id = @CompanyTypeId ");
            }
            sql.Append(" ORDER BY pc.company_name;");
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // CompanyTypeId is null whenever its clause was not appended, so the value has no
                // effect on the query.
                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    CompanyTypeId = (companyTypeId > 0) ? companyTypeId : (int?)null,
                };

                return (await _conn.QueryAsync<CompanyDBO>(sql.ToString(), param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all the company types by organisation.
        /// </summary>
        /// <param name="orgId">Organisation ID.</param>
        public List<OrgCompanyTypesDBO> GetAllCompanyTypes(int orgId)
        {
            // Returns the organisation's active company types, unordered.
            const string sql = @"SELECT 
                                    id AS Id, 
                                    company_type AS CompanyType, 
                                    organisation_id AS OrganisationId, 
                                    status AS Status, 
                                    created_on AS CreatedOn, 
                                    modified_on AS ModifiedOn, 
                                    created_by AS CreatedBy, 
                                    modified_by AS ModifiedBy
                                 FROM organisation_company_types 
                                 WHERE organisation_id = @orgId
                                 AND status = @Status";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                return _conn.Query<OrgCompanyTypesDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all the companies by orgid and userids.
        /// </summary>
        /// <param name="orgId">Organisation ID.</param>
        /// <param name="userIds">List of user id.</param>
        public async Task<List<CompanyDBO>> GetCompanyByOrganisationIdAndUserIds(int orgId, List<int> userIds)
        {
            // Returns companies linked through user_companies to any of the given users. GROUP BY
            // pc.id collapses a company shared by several listed users into one row: users 4 and 7
            // both in company 2 give company 2 once. Unlike GetAllCompanyByOrganisationId,
            // company_type_id is not selected here.
            const string sql = @"SELECT pc.id AS Id,  
                                    pc.company_name AS CompanyName,
                                    pc.short_code As CompanyShortCode,
                                    pc.organisation_id AS OrganisationId,
                                    pc.is_active AS IsActive,
                                    pc.status AS Status,
                                    pc.created_on AS CreatedOn,
                                    pc.updated_on AS UpdatedOn,
                                    pc.created_by AS CreatedBy,
                                    pc.updated_by AS UpdatedBy
                                    FROM ptw_companies pc
                                    INNER JOIN user_companies AS pwc ON pc.id = pwc.ptw_company_id
                                    WHERE pc.organisation_id = @OrganisationId
                                    AND pwc.user_id IN @UserIds
                                    AND pc.status = @Status AND pc.is_active = @Status
                                    GROUP BY pc.id
                                    ORDER BY pc.company_name;";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrganisationId = orgId,
                    UserIds = userIds,
                    Status = RecordStatus.Active
                };

                return (await _conn.QueryAsync<CompanyDBO>(sql, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all the details of company by user id.
        /// </summary>
        /// <param name="orgId">Organisation ID.</param>
        /// <param name="userId">User id.</param>
        public PermitToWorkCompanyDTO GetCompanyDetailByUserId(int orgId, int userId)
        {
            // DISTINCT applies to the whole selected row; the parentheses around user_id do not
            // narrow it. A user in several active companies yields several rows, and without ORDER
            // BY it is not fixed which one QueryFirstOrDefault picks. The user must also be active
            // in user_organisation for the same organisation.
            const string sql = @"SELECT DISTINCT(ptu.user_id) AS UserId, 
                                        pc.id AS Id,
                                        pc.company_name AS CompanyName,
                                        uo.user_type AS UserType
                                FROM user_companies AS ptu
                                JOIN ptw_companies AS pc ON ptu.ptw_company_id = pc.id
                                JOIN user_organisation AS uo ON uo.user_id = ptu.user_id
                                WHERE ptu.organisation_id = @orgId AND 
                                      uo.organisation_id = @orgId AND 
                                      ptu.user_id = @userId AND 
                                      pc.status = @Status AND pc.is_active = @Status AND
                                      uo.is_active=1;";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };

                // Returns the type's default value when the user has no active company in the
                // organisation.
                return _conn.QueryFirstOrDefault<PermitToWorkCompanyDTO>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get users by a list of company ids.
        /// </summary>
        /// <param name="companyIds">List of company ids.</param>
        public List<CompanyUserDBO> GetUsersByCompanyIds(List<int> companyIds)
        {
            // Produces one row per user and company pair for the listed active companies, with the
            // user's type taken from user_organisation for the company's organisation. A user in
            // two listed companies therefore appears twice. Only active user_organisation links
            // count.
            const string sql = @"SELECT DISTINCT(ptc.user_id) AS UserId,
                                        ptc.ptw_company_id AS CompanyId,
                                        pt.company_name AS CompanyName,
                                        u.display_name AS UserDisplayName,
                                        ptc.organisation_id AS OrganisationId,
                                        uo.user_type AS UserType,
                                        u.mobile_number AS MobileNumber
                                FROM user_companies AS ptc
                                JOIN ptw_companies AS pt ON pt.id = ptc.ptw_company_id
                                JOIN user_organisation AS uo ON uo.organisation_id = ptc.organisation_id AND uo.user_id = ptc.user_id
                                JOIN users AS u ON u.id = ptc.user_id
                                WHERE uo.is_active=1 AND
                                      pt.status = @Status AND pt.is_active = @Status
                                      AND ptc.ptw_company_id IN @CompanyIds;";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    CompanyIds = companyIds,
                    Status = RecordStatus.Active
                };

                return _conn.Query<CompanyUserDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get all company ids.
        /// </summary>
        /// <param name="orgId">Organisation id.</param>
        public List<int> GetAllCompanyIdsByOrgId(int orgId)
        {
            // Returns ids of the organisation's companies whose is_active and status are both
            // Active. No ORDER BY, so order is not fixed.
            const string sql = @"SELECT id
                                    FROM ptw_companies
                                 WHERE organisation_id = @OrgId AND 
                                       is_active = @Status AND 
                                       status = @Status;";

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get job detail by user id.
        /// </summary>
        /// <param name="userId">User id.</param>
        /// <param name="orgId">Organisation id.</param>
        public List<int> GetJobDetailByUserId(int userId, int orgId)
        {
            // Returns every job designation id recorded for the user in the organisation, with no
            // status filter. The column alias has no effect because Query<int> reads the first
            // column.
            const string sql = @"SELECT job_designation_id AS JobDesignationIds  
                                   FROM ptw_user_job_designations
                                   WHERE user_id = @userId AND organisation_id = @orgId";
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Insert data in tertiary status table for PTW Extension.
        /// </summary>
        /// <param name="request">Permit to work extension request.</param>
        /// <param name="permitToWorkExtensionChecksJson">Permit to work extension checks.</param>
        public int InsertPtwExtensionTertiaryStatus(PTWTertiaryStatusUserDBO request, string permitToWorkExtensionChecksJson)
        {
            // extensionUid starts empty, so the generation loop below always runs.
            bool isOpened = false;
            string extensionUid = string.Empty;
            bool checkExtensionUid = true;

            try
            {
                if (string.IsNullOrEmpty(extensionUid))
                {
                    // Draws random UIDs until VerifyWhetherExtensionUIDExists reports false,
                    // retrying on a collision. Each candidate is copied into request.ExtensionUID.
                    // After the call the caller's request carries the UID that was written to the
                    // row, and UpdatePermitToWorkExtensionDetails later reads it from there. The
                    // checks run before this method opens its own connection.
                    do
                    {
                        extensionUid = RandomGenerationHelper.GenerateRandomUID();
                        checkExtensionUid = VerifyWhetherExtensionUIDExists(extensionUid);
                        request.ExtensionUID = extensionUid;
                    } while (checkExtensionUid);
                }

                // Inserts one extension record and returns its new id through LAST_INSERT_ID.
                const string sql = @"INSERT INTO ptw_tertiary_status_users(ptw_id, extension_uid, user_id, company_id, status, created_on, modified_on , created_by, modified_by, duration, extension_checks, issuer_assigned_to, approver_assigned_to, reviewer_assigned_to)
                        VALUES(@PtwId, @ExtensionUID, @UserId, @CompanyId, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Duration, @ExtensionChecks, @IssuerAssignedTo, @ApproverAssignedTo, @ReviewerAssignedTo);
                        SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                // Status is stored as the enum's name text, not its number. modified_on and
                // modified_by take the creation values because the record is new.
                var param = new
                {
                    PtwId = request.PtwId,
                    ExtensionUID = request.ExtensionUID,
                    UserId = request.UserId,
                    CompanyId = request.CompanyId,
                    Status = request.Status.ToString(),
                    CreatedOn = request.CreatedOn,
                    ModifiedOn = request.CreatedOn,
                    CreatedBy = request.CreatedBy,
                    ModifiedBy = request.CreatedBy,
                    Duration = request.Duration,
                    ExtensionChecks = permitToWorkExtensionChecksJson,
                    IssuerAssignedTo = request.IssuerAssignedTo,
                    ApproverAssignedTo = request.ApproverAssignedTo,
                    ReviewerAssignedTo = request.ReviewerAssignedTo
                };

                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Insert data in tertiary status table for PTW Extension using a transaction.
        /// </summary>
        /// <param name="request">PTW extension tertiary status user details.</param>
        /// <param name="permitToWorkExtensionChecksJson">PTW extension checks JSON serialized.</param>
        /// <param name="transaction">Open database transaction.</param>
        public int InsertPtwExtensionTertiaryStatus(PTWTertiaryStatusUserDBO request, string permitToWorkExtensionChecksJson, MySqlTransaction transaction)
        {
            // Transactional variant that neither opens nor closes anything, so _conn must already
            // be open with the transaction started on it. The UID check runs in the same
            // transaction, so it also sees rows inserted earlier in that transaction that are not
            // yet committed.
            string extensionUid;

            do
            {
                extensionUid = RandomGenerationHelper.GenerateRandomUID();
            } while (VerifyWhetherExtensionUIDExists(extensionUid, transaction));

            // The caller reads request.ExtensionUID afterwards, for example to pass it to
            // UpdatePermitToWorkExtensionDetails under the same transaction.
            request.ExtensionUID = extensionUid;

            const string sql = @"INSERT INTO ptw_tertiary_status_users(ptw_id, extension_uid, user_id, company_id, status, created_on, modified_on , created_by, modified_by, duration, extension_checks, issuer_assigned_to, approver_assigned_to, reviewer_assigned_to)
                                   VALUES(@PtwId, @ExtensionUID, @UserId, @CompanyId, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Duration, @ExtensionChecks, @IssuerAssignedTo, @ApproverAssignedTo, @ReviewerAssignedTo);
                                   SELECT LAST_INSERT_ID();";

            var param = new
            {
                PtwId = request.PtwId,
                ExtensionUID = request.ExtensionUID,
                UserId = request.UserId,
                CompanyId = request.CompanyId,
                Status = request.Status.ToString(),
                CreatedOn = request.CreatedOn,
                ModifiedOn = request.CreatedOn,
                CreatedBy = request.CreatedBy,
                ModifiedBy = request.CreatedBy,
                Duration = request.Duration,
                ExtensionChecks = permitToWorkExtensionChecksJson,
                IssuerAssignedTo = request.IssuerAssignedTo,
                ApproverAssignedTo = request.ApproverAssignedTo,
                ReviewerAssignedTo = request.ReviewerAssignedTo
            };

            // Runs inside the transaction, so rolling the transaction back also removes this row.
            return _conn.ExecuteScalar<int>(sql, param, transaction);
        }
        /// <summary>
        /// Update PTW tertiary status record.
        /// </summary>
        /// <param name="request">PTW extension tertiary status user details.</param>
        public int UpdatePermitToWorkExtensionDetails(PTWTertiaryStatusUserDBO request)
        {
            // Points the permit at its latest extension. Only permits with status 1 are touched.
            // When PtwVersion is given, the update also requires ptw_version to still equal it; a
            // null PtwVersion skips that check. ptw_version itself is not changed here.
            const string sql = @"
            UPDATE permit_to_work
            SET
                latest_extension_uid = @ExtensionUID
            WHERE id = @PtwId
              AND status = 1
              AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";

            bool isOpened = false;
            try
            {
                var param = new
                {
                    ExtensionUID = request.ExtensionUID,
                    PtwId = request.PtwId,
                    PtwVersion = request.PtwVersion
                };

                isOpened = OpenConnection();
                // Returns the number of rows affected: 1 on success, or 0 when the permit is
                // missing, does not have status 1, or its version has moved on. Callers can use
                // the 0 to detect a concurrent change.
                return _conn.Execute(sql, param);
            }
            finally
            {
                // Closes directly, and only when OpenConnection returned true.
                if (isOpened) _conn.Close();
            }
        }
        /// <summary>
        /// Update PTW tertiary status record.
        /// </summary>
        /// <param name="request">PTW tertiary status user details.</param>
        /// <param name="transaction">Open database transaction.</param>
        public int UpdatePermitToWorkExtensionDetails(PTWTertiaryStatusUserDBO request, MySqlTransaction transaction)
        {
            // Same update inside the caller's transaction, with no connection handling here.
            const string sql = @"
                UPDATE permit_to_work
                SET latest_extension_uid = @ExtensionUID
                WHERE id = @PtwId
                  AND status = 1
                  AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";

            var param = new
            {
                ExtensionUID = request.ExtensionUID,
                PtwId = request.PtwId,
                PtwVersion = request.PtwVersion
            };

            return _conn.Execute(sql, param, transaction);
        }
        /// <summary>
        /// Update the status in permit to work and increment ptw version by 1.
        /// </summary>
        /// <param name="request">PTW tertiary status user details.</param>
        public int UpdatePermitToWorkStatus(PTWTertiaryStatusUserDBO request)
        {
            // Sets the new status and increments ptw_version in the same statement, so the version
            // check and the increment happen as one step. If two callers both hold version 5, the
            // first update moves the permit to 6 and affects 1 row; the second then matches
            // nothing and affects 0. A null PtwVersion updates any status 1 row and still
            // increments the version.
            const string sql = @"UPDATE permit_to_work 
                        SET ptw_status = @PtwStatus, 
                        ptw_version = ptw_version + 1,
                        modified_on = @ModifiedOn, 
                        modified_by = @CreatedBy,
                        status_updated_on = @StatusUpdatedOn
                        WHERE id = @PtwId
                          AND status = 1
                          AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";
            // The status is converted by name: the request's status name must exist in
            // WorkPermitStatus, or Enum.Parse throws ArgumentException. The matching
            // WorkPermitStatus number is what gets stored. ModifiedOn and StatusUpdatedOn come
            // from two separate UtcNow calls.
            var param = new
            {
                PtwStatus = (int)Enum.Parse(typeof(WorkPermitStatus), request.Status.ToString()),
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = request.CreatedBy,
                PtwId = request.PtwId,
                StatusUpdatedOn = DateTime.UtcNow,
                PtwVersion = request.PtwVersion
            };
            // No connection is opened or closed here, so _conn must already be open when this
            // method is called.
            return _conn.Execute(sql, param);
        }

        /// <summary>
        /// One PTW history (comment) row with its author's name, or null when the id is unknown.
        /// </summary>
        public PermitToWorkHistoryDBO GetWorkPermitHistoryByPermitHistoryId(int ptwHistoryId)
        {
            bool isOpened = false;
            try
            {
                // The LEFT JOIN keeps the row when the author is not found in users, leaving
                // CommentedByDisplayName null.
                const string sql = @"SELECT ph.id AS Id,
                                            ph.permit_to_work_id AS PermitToWorkId,
                                            ph.entity_id AS EntityId,
                                            ph.entity_type AS EntityType,
                                            ph.comments AS Comments,
                                            ph.ptw_status AS PtwStatus,
                                            ph.created_on AS CreatedOn,
                                            ph.created_by AS CreatedBy,
                                            u.display_name AS CommentedByDisplayName
                                     FROM ptw_history ph
                                     LEFT JOIN users u ON u.id = ph.created_by
                                     WHERE ph.id = @PtwHistoryId";

                isOpened = OpenConnection();
                // Returns null when no history row has this id.
                return _conn.QueryFirstOrDefault<PermitToWorkHistoryDBO>(sql, new { PtwHistoryId = ptwHistoryId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The latest attachment of a PTW history (comment) row, or null when it has none.
        /// </summary>
        public PtwCommentAttachmentsDBO GetAttachmentsLatesByHistoryId(int ptwHistoryId)
        {
            bool isOpened = false;
            try
            {
                // "Latest" means the highest id, not the newest created_on. LIMIT 1 keeps a single
                // row.
                const string sql = @"SELECT pca.id AS Id,
                                            pca.ptw_history_id AS PtwHistoryId,
                                            pca.attachment_type AS AttachmentTypeName,
                                            pca.path AS Path,
                                            pca.created_by AS CreatedBy,
                                            pca.created_on AS CreatedOn
                                     FROM ptw_comment_attachments pca
                                     WHERE pca.ptw_history_id = @PtwHistoryId
                                     ORDER BY pca.id DESC
                                     LIMIT 1";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<PtwCommentAttachmentsDBO>(sql, new { PtwHistoryId = ptwHistoryId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Name and phone of the given people involved in permits (ptw_users_involved rows), for
        /// the WhatsApp badge messages.
        /// </summary>
        public List<OtherUsers> GetPtwUsersInvolvedById(List<int?> userInvolvedIds)
        {
            // Drops null ids and removes duplicates, so {3, null, 3} becomes {3}. A null list, or
            // one that is empty after filtering, returns an empty list without querying.
            var ids = userInvolvedIds?.Where(x => x.HasValue).Select(x => x.Value).Distinct().ToList();
            if (ids == null || !ids.Any())
                return new List<OtherUsers>();

            bool isOpened = false;
            try
            {
                // Each field comes from whichever source has a value. The name is the linked
                // user's display name, else the row's worker name. The country code is the row's
                // own, else the phone code of the user's country. The mobile number is the row's
                // own, else the user's. The LEFT JOINs keep rows with no linked user. Only active
                // involvement rows are returned, and unknown ids produce no row.
                const string sql = @"SELECT pui.id AS UserInvolvedId,
                                            COALESCE(u.display_name, pui.worker_name) AS UserName,
                                            COALESCE(pui.country_code, c.phone_code) AS CountryCode,
                                            COALESCE(pui.mobile_number, u.mobile_number) AS UserMobileNumber
                                     FROM ptw_users_involved pui
                                     LEFT JOIN users u ON u.id = pui.user_id
                                     LEFT JOIN countries c ON c.id = u.country_id
                                     WHERE pui.id IN @Ids
                                       AND pui.status = @Status";

                isOpened = OpenConnection();
                // Status is passed as an explicit int.
                return _conn.Query<OtherUsers>(sql, new { Ids = ids, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one PTW history (comment) row and returns its id. The row hangs off EntityId
        /// (the permit when not given) with EntityType (a permit when not given); the commenter is
        /// CommentedBy, else CreatedBy.
        /// </summary>
        public int CreateWorkPermitHistory(PermitToWorkHistoryDBO history)
        {
            bool isOpened = false;
            try
            {
                const string sql = @"INSERT INTO ptw_history
                                        (permit_to_work_id, entity_id, entity_type, comments, ptw_status,
                                         created_by, created_on, modified_by, modified_on)
                                     VALUES
                                        (@PermitToWorkId, @EntityId, @EntityType, @Comments, @PtwStatus,
                                         @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn);
                                     SELECT LAST_INSERT_ID();";

                var now = DateTime.UtcNow;
                // A missing EntityType defaults to the permit entity type.
                var entityType = history.EntityType ?? PtwEntityType.Ptw;
                // The two ids default to each other. With EntityId 12, no PermitToWorkId and no
                // type, both are stored as 12. PermitToWorkId is copied from EntityId only for
                // permit entities, so a non-permit entity without PermitToWorkId stores NULL
                // there. EntityId falls back to PermitToWorkId, and when both are missing both are
                // NULL. The author is CommentedBy, else CreatedBy; the modifier is ModifiedBy,
                // then CommentedBy, then CreatedBy. Both missing times take the same now.
                var param = new
                {
                    PermitToWorkId = history.PermitToWorkId ?? (entityType == PtwEntityType.Ptw ? history.EntityId : null),
                    EntityId = history.EntityId ?? history.PermitToWorkId,
                    EntityType = (int)entityType,
                    history.Comments,
                    PtwStatus = history.PtwStatus.HasValue ? (int?)history.PtwStatus.Value : null,
                    CreatedBy = history.CommentedBy ?? history.CreatedBy,
                    CreatedOn = history.CreatedOn ?? now,
                    ModifiedBy = history.ModifiedBy ?? history.CommentedBy ?? history.CreatedBy,
                    ModifiedOn = history.ModifiedOn ?? now
                };

                isOpened = OpenConnection();
                // Returns the id of the new history row through LAST_INSERT_ID.
                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Runs Dapper SQL for the user side of the repository: Mimeto role links, PTW job designations,
 * field-staff divisions, incident-site assignments, organisation membership and phone country
 * codes. Every method follows the same pattern. It builds the SQL and a parameter object, calls
 * OpenConnection, runs one statement on the shared _conn, and hands the returned flag to
 * CloseConnection in a finally block. Lists bound to "IN @Name" are expanded by Dapper into one
 * parameter per element. No method opens a transaction, so a caller that deletes role links and
 * then batch-inserts new ones issues two independent statements.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        #region PublicMethods
        /// <summary>
        /// Inserts every link in a single round trip rather than one statement per row. The
        /// sequence is enumerated once, while the SQL is being built.
        /// </summary>
        public void BatchInsertUserMimetoRoles(IEnumerable<UserMimetoRoleDBO> userMimetoRoles)
        {
            // Starts false so that if anything throws before OpenConnection, the finally block
            // passes false to CloseConnection.
            bool isOpened = false;

            try
            {
                string query = "INSERT INTO user_mimeto_role (user_id, mimeto_role_id, org_id) VALUES";
                var items = new List<string>();
                var parameters = new DynamicParameters();
                int i = 0;
                // Builds one multi-row INSERT with numbered parameters so each row's values stay
                // distinct, e.g. two roles give "(@UserId0, @MimetoRoleId0, @OrgId0), (@UserId1,
                // @MimetoRoleId1, @OrgId1)". An empty sequence leaves nothing after VALUES, so
                // callers should only pass a non-empty list.
                foreach (var userMimetoRole in userMimetoRoles)
                {
                    var param = $"(@UserId{i}, @MimetoRoleId{i}, @OrgId{i})";
                    items.Add(param);

                    parameters.Add($"UserId{i}", userMimetoRole.UserId);
                    parameters.Add($"MimetoRoleId{i}", userMimetoRole.MimetoRoleId);
                    parameters.Add($"OrgId{i}", userMimetoRole.OrgId);
                    i++;
                }
                // With two items this yields "INSERT INTO user_mimeto_role (user_id,
                // mimeto_role_id, org_id) VALUES (@UserId0, @MimetoRoleId0, @OrgId0), (@UserId1,
                // @MimetoRoleId1, @OrgId1);".
                string finalQuery = $"{query} {string.Join(", ", items)};";

                // The connection is opened only after the text and parameters are complete, so a
                // failure while enumerating the input never opens it.
                isOpened = OpenConnection();
                _conn.Execute(finalQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public void BatchDeleteUserMimetoRoles(IEnumerable<int> ids)
        {
            bool isOpened = false;

            try
            {
                string query = @"DELETE FROM user_mimeto_role WHERE id IN @Ids;";
                var parameters = new
                {
                    Ids = ids
                };

                isOpened = OpenConnection();
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes all of the user's role links within one organisation and leaves their links in
        /// other organisations untouched. It returns nothing, unlike the designation delete below.
        /// </summary>
        public void DeleteUserMimetoRolesByUserId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                string query = @"DELETE FROM user_mimeto_role WHERE user_id = @UserId AND org_id = @OrgId;";
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the affected row count from Execute, which is 0 when the user had no
        /// designations in that organisation.
        /// </summary>
        public int DeleteFromUserJobDesignationByUserIdAndOrgId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"DELETE FROM ptw_user_job_designations
                            WHERE user_id = @userId AND organisation_id = @orgId";

                var parameters = new
                {
                    userId = userId,
                    orgId = orgId
                };
                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A null userId binds as SQL NULL, and "id = NULL" matches no row, so the result is null.
        /// Null is also returned when the user is missing or display_name is NULL.
        /// </summary>
        public string GetUserDisplayName(int? userId)
        {
            bool isOpened = false;

            try
            {
                string query = @"SELECT display_name FROM users WHERE id = @userId";
                isOpened = OpenConnection();
                var parameters = new { userId = userId };
                return _conn.Query<string>(query, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The aliases map columns onto UserDivisionDBO properties by name, with role_id landing in
        /// Role. The result is an empty list, not null, when the user has no division rows.
        /// </summary>
        public List<UserDivisionDBO> GetDivisionsByUserId(int userId)
        {
            bool isOpened = false;

            try
            {
                string query = @"SELECT division_id AS DivisionId,
                                        user_id AS UserId,
                                        role_id AS Role
                                        FROM division_field_staff 
                                        WHERE user_id = @userId";
                isOpened = OpenConnection();
                var parameters = new
                {
                    userId = userId
                };
                return _conn.Query<UserDivisionDBO>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The parameter order is divisionId, userId, roleId, so callers must pass the division
        /// first. Returns null when no row matches all three ids, and the first row if several
        /// match.
        /// </summary>
        public UserDivisionDBO GetDivisionByUserIdAndRoleId(int divisionId, int userId, int roleId)
        {
            bool isOpened = false;

            try
            {
                string query = @"SELECT division_id AS DivisionId,
                                        user_id AS UserId,
                                        role_id AS Role
                                        FROM division_field_staff 
                                        WHERE user_id = @userId and division_id = @divisionId and role_id = @roleId";
                isOpened = OpenConnection();
                var parameters = new
                {
                    userId = userId,
                    divisionId = divisionId,
                    roleId = roleId,
                };
                return _conn.Query<UserDivisionDBO>(query, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Query&lt;int&gt; reads the first column of each row, so the result is a plain list of
        /// role ids. It is empty when the user has no links in that organisation.
        /// </summary>
        public List<int> GetMimetoRoleIdsByUserIdOrgId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                string query = @"SELECT mimeto_role_id AS MimetoRoleId
                                FROM user_mimeto_role
                                WHERE user_id = @UserId
                                AND org_id = @OrgId;";

                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts how many of the requested locations are assigned to the user and are active in
        /// the organisation. It returns true only when that count equals the list length. Example:
        /// the list is [4, 7, 9] and the user holds active sites 4 and 7, so the count is 2, which
        /// is not 3, and the result is false. Null entries never match IN, so any null in the list
        /// makes the result false.
        /// </summary>
        public bool CheckSiteExistenceByUserId(int? userId, List<int?> incidentSitesArray, int orgId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT COUNT(incident_location_id) 
                        FROM incident_sites AS iis
                        JOIN incident_locations AS il on il.id = iis.incident_location_id
                        WHERE iis.user_id = @UserId AND il.organisation_id = @OrgId AND 
                            il.status = @Status AND il.is_active = @Status
                        AND incident_location_id IN @IncidentSitesArray;";

                // The single Status value of 1 is used for both il.status and il.is_active.
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = 1,
                    IncidentSitesArray = incidentSitesArray
                };
                isOpened = OpenConnection();
                var nbOfAssignedSites = _conn.QuerySingle<int>(query, parameters);
                return nbOfAssignedSites == incidentSitesArray.Count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Performs the same all-sites-assigned check, for a non-nullable id sequence. The sequence
        /// is enumerated twice, once for Dapper's IN expansion and once by Count(), so a lazily
        /// built sequence is evaluated two times.
        /// </summary>
        public bool CheckSitesExistenceByUserId(int? userId, IEnumerable<int> incidentSiteIds, int orgId)
        {
            var parameters = new
            {
                UserId = userId,
                OrgId = orgId,
                Status = 1,
                IncidentSiteIds = incidentSiteIds
            };
            // OpenConnection is called before the try, so if it throws, CloseConnection is not
            // reached for this call.
            bool isOpened = OpenConnection();
            try
            {
                return _conn.QuerySingle<int>(@"
                    SELECT COUNT(iis.incident_location_id)
                      FROM incident_sites AS iis
                      JOIN incident_locations AS il 
                        ON il.id = iis.incident_location_id
                     WHERE iis.user_id = @UserId
                       AND il.organisation_id = @OrgId
                       AND il.status = @Status
                       AND il.is_active = @Status
                       AND iis.incident_location_id IN @IncidentSiteIds;
                ", parameters) == incidentSiteIds.Count();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only an active membership row counts. The result is null when the user has no active
        /// membership in the organisation or when user_type is NULL.
        /// </summary>
        public string GetUserTypeByUserId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                const string query = @"SELECT user_type 
                         FROM user_organisation 
                         WHERE user_id = @UserId AND organisation_id = @OrgId AND is_active=1";

                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                return _conn.Query<string>(query, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists active users with active memberships who are assigned to any of the given sites in
        /// the organisation and linked to a company there. Each user gets one row, ordered by
        /// display name. The optional role and company arguments narrow the SQL text itself, not
        /// just the parameter values.
        /// </summary>
        public List<UserFilterDTO> GetFieldStaffAndAppUsers(int orgId, List<int> siteIds, int? companyId, int? role)
        {
            bool isOpened = false;

            try
            {
                var query = new StringBuilder();
                query.Append(@"SELECT iss.user_id AS UserId, u.display_name AS UserName, puc.ptw_company_id AS CompanyId, uo.organisation_id AS OrganisationId
                                FROM incident_sites iss
                                JOIN users u ON u.id = iss.user_id
                                JOIN user_organisation uo ON uo.user_id = u.id AND uo.organisation_id = @orgId
                                JOIN incident_locations il ON il.id = iss.incident_location_id AND il.organisation_id = uo.organisation_id
                                JOIN user_companies puc ON puc.user_id = iss.user_id AND puc.organisation_id = uo.organisation_id
                                WHERE il.organisation_id = @orgId
                                AND il.status = @Status AND il.is_active = @Status
                                AND u.status = 1 AND uo.is_active =1");

                // A given role filters on that exact role id. With no role, the filter falls back
                // to the FieldStaff and Subscriber pair bound as @roles.
                if (role.HasValue)
                    query.Append(" AND uo.role_id = @role");
                else
                    query.Append(" AND uo.role_id IN @roles");

                // The site filter is always added, so siteIds is always bound into IN.
                query.Append(" AND iss.incident_location_id IN @siteIds");

                // With a company id, users qualify if they belong either to the organisation's
                // default company or to the requested company. Without one, no company filter is
                // applied.
                if (companyId.HasValue)
                    query.Append(" AND puc.ptw_company_id IN((SELECT default_company_id FROM organisations WHERE id = @orgId), @companyId)");

                // A user assigned to several matching sites or companies joins into several rows.
                // Grouping by UserId collapses them into one row per user.
                query.Append(@" GROUP BY UserId
                                ORDER BY UserName");

                // The roles list is bound even when a single role is given. Only the text chosen
                // above decides which of role or roles the query uses.
                var parameters = new
                {
                    orgId = orgId,
                    siteIds = siteIds,
                    companyId = companyId,
                    role = role,
                    Status = RecordStatus.Active,
                    roles = new List<Role>
                    {
                        Role.FieldStaff, Role.Subscriber
                    }
                };

                isOpened = OpenConnection();
                return _conn.Query<UserFilterDTO>(query.ToString(), parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps each user id to a designation name across all the given organisations. Users with
        /// no designation row do not appear in the dictionary.
        /// </summary>
        public Dictionary<int, string> GetPTWRolesForUsers(List<int> orgIds, List<int> userIds)
        {
            bool isOpened = false;
            string query = @" SELECT user_id, job_designation_id
                                  FROM ptw_user_job_designations
                                  WHERE organisation_id IN @OrgIds
                                    AND user_id IN @UserIds";
            var parameters = new
            {
                OrgIds = orgIds,
                UserIds = userIds,
            };
            try
            {
                isOpened = OpenConnection();
                // The rows are dynamic, so column values are read by their SQL column names below.
                var rows = _conn.Query(query.ToString(), parameters).ToList();
                Dictionary<int, string> roles = new Dictionary<int, string>();
                foreach (var row in rows)
                {
                    // The casts expect both columns to be non-null integers.
                    int userId = (int)row.user_id;
                    int roleCode = (int)row.job_designation_id;
                    // Codes that are not defined in JobDesignation map to the fixed fallback text,
                    // not to the raw number. When a user has several rows, because of several
                    // organisations or designations, each later row overwrites the earlier one.
                    // The query has no ORDER BY, so which value survives is not fixed.
                    if (Enum.IsDefined(typeof(JobDesignation), roleCode))
                        roles[userId] = ((JobDesignation)roleCode).ToString();

                    else
                        roles[userId] = "No Designation or Unknown Designation";
                }
                return roles;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the first active membership row as a two-key dictionary with keys "user_type"
        /// and "ptw_company_id", or null when no active membership matches. Because of the LEFT
        /// JOIN, a membership without a company row still returns, with a null company id. With
        /// several organisations, the SQL does not fix which row comes first.
        /// </summary>
        public Dictionary<string, object> GetUserDetailsWithPtwCompany(int userId, List<int> orgId)
        {
            bool isOpened = false;

            try
            {
                const string query = @"SELECT uo.user_type,
                                        puc.ptw_company_id
                                        FROM user_organisation uo
                                        LEFT JOIN user_companies puc ON uo.user_id = puc.user_id AND uo.organisation_id = puc.organisation_id
                                        WHERE uo.user_id = @userId AND uo.organisation_id IN @orgId AND uo.is_active=1;";

                var parameters = new
                {
                    userId = userId,
                    orgId = orgId
                };

                isOpened = OpenConnection();
                return _conn.Query(query, parameters).Select(row =>
                {

                    var result = new Dictionary<string, object>();
                    result.Add("user_type", row.user_type);
                    result.Add("ptw_company_id", row.ptw_company_id);

                    return result;
                }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects users with a country id set but its code missing, on either the mobile or the
        /// WhatsApp side. The loaded fields are what UpdateUserCountryCode writes back.
        /// </summary>
        public List<UserDBO> GetAllUsersWhoseCountryCodeIsNull()
        {
            bool isOpened = false;

            try
            {
                const string query = @"SELECT id AS Id,
                                        country_code AS CountryCode,
                                        mobile_number AS MobileNumber,
                                        whatsapp_number AS WhatsappNumber,
                                        whatsapp_country_id AS WhatsappCountryId,
                                        whatsapp_country_code AS WhatsappCountryCode,
                                        country_id AS CountryId
                                    FROM users 
                                    WHERE (country_id IS NOT NULL AND country_code IS NULL) OR 
                                    (whatsapp_country_id IS NOT NULL AND whatsapp_country_code IS NULL);";

                isOpened = OpenConnection();
                return _conn.Query<UserDBO>(query).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Always writes both code columns from the passed user, so a null property clears that
        /// column. Returns the number of rows affected, which is 0 for an unknown id.
        /// </summary>
        public int UpdateUserCountryCode(UserDBO user)
        {
            bool isOpened = false;

            try
            {
                string query = @"UPDATE users
                                SET
                                country_code = @CountryCode,
                                whatsapp_country_code = @WhatsappCountryCode
                                WHERE id = @Id;";

                var parameters = new
                {
                    CountryCode = user.CountryCode,
                    WhatsappCountryCode = user.WhatsAppCountryCode,
                    Id = user.Id
                };
                isOpened = OpenConnection();
                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds one user's profile for an organisation. The inner joins mean the result is null
        /// unless the user is active and has an active membership. They also require a company link
        /// whose PTW company has status and is_active equal to RecordStatus.Active.
        /// </summary>
        public async Task<UserDetailsDTO> GetUserDetailsByUserIdAndOrgId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();
                // Each GROUP_CONCAT subquery returns a comma-separated string, e.g. "2,5", for
                // role ids or designation ids. The LEFT JOIN on designations can produce one row
                // per designation, and all of those rows carry the same subquery strings.
                query.Append(@" SELECT 
                                u.id AS UserId,
                                CONCAT(u.first_name, ' ', u.last_name) AS UserDisplayName,
                                uo.user_type AS UserType,
                                puc.ptw_company_id AS UserCompanyId,
                                pc.company_name AS UserCompanyName,
                                u.country_code AS CountryId,
                                u.mobile_number AS MobileNumber,
                                u.whatsapp_number AS WhatsAppNumber,
                                uo.show_all_incidents AS ShowAllIncidents,
                                uo.see_all_ptws AS SeeAllPtws,
                                uo.see_all_inspections AS SeeAllInspections,
                                (SELECT GROUP_CONCAT(uo.role_id) 
                                FROM user_organisation uo 
                                WHERE uo.user_id = u.id AND uo.organisation_id = @orgId AND uo.is_active=1
                                ) AS UserOrgRole,
                                (SELECT GROUP_CONCAT(pjd.job_designation_id) 
                                FROM ptw_user_job_designations pjd 
                                WHERE pjd.user_id = u.id AND pjd.organisation_id = @orgId
                                ) AS UserJobDesignation
                                FROM users u
                                JOIN user_organisation uo 
                                ON uo.user_id = u.id AND uo.organisation_id = @orgId
                                JOIN user_companies puc 
                                ON puc.user_id = u.id AND puc.organisation_id = uo.organisation_id
                                JOIN ptw_companies pc 
                                ON pc.id = puc.ptw_company_id AND
                                   pc.status = @Status AND pc.is_active = @Status
                                LEFT JOIN ptw_user_job_designations pjd 
                                ON pjd.user_id = u.id AND pjd.organisation_id = @orgId
                                WHERE u.id = @userId AND u.status = 1 AND uo.is_active=1;");
                isOpened = OpenConnection();

                // Only this statement is awaited. Dapper maps the columns onto UserDetailsDTO by
                // their aliases.
                var userDetails = await _conn.QueryAsync<UserDetailsDTO>(query.ToString(), new { userId, orgId, Status = RecordStatus.Active });

                // When the designation join yields several rows, the first one is taken.
                return userDetails.ToList().FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion
    }
}

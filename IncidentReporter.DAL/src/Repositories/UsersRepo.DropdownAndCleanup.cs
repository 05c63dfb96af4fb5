/*
 * Reads and cleans up user-related records for an organisation through Dapper over a MySQL
 * connection held by the base repository. The largest method builds a user dropdown query from
 * optional filters. It runs that query with multi-mapping and folds the repeated joined rows into
 * one object per user, each with role, department and section lists. The other methods are
 * single-statement lookups, deletes and updates on user links, attachments and organisation
 * ownership. Every method builds its SQL and parameters, calls OpenConnection, executes, and
 * passes the flag OpenConnection returned to CloseConnection in a finally block, so the close step
 * runs on success and on exception alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Returns the active, verified users of one organisation for a dropdown, narrowed by
        /// whichever filters in userDropDownFilter are set and by mimetoRoleIds. Each filter adds
        /// SQL only when its list is non-null and non-empty, so an empty filter means no
        /// restriction rather than no match. userDropDownFilter itself is dereferenced without a
        /// null check, so callers must pass an instance. The result holds one entry per user,
        /// sorted by DisplayName.
        /// </summary>
        public List<UsersDropDownDBO> GetUsersDropDownByOrganisationId(
    int organisationId,
    UserDropDownModuleFilter userDropDownFilter,
    List<int> mimetoRoleIds)
        {
            // Stays false if anything throws before OpenConnection returns, and in that case the
            // finally block passes false to CloseConnection.
            bool isOpened = false;

            try
            {
                // The base SELECT left-joins designation, section, role, company and department
                // tables, so a user with several rows in any of them appears on several result
                // rows; the mapping below merges them. DisplayName falls back to first and last
                // name when display_name is NULL or empty: display_name '' with first_name 'A' and
                // last_name 'B' gives 'A B', and MySQL CONCAT yields NULL if either part is NULL.
                // DepartmentName, RoleName and SectionId are the splitOn points, so all user
                // columns must stay before DepartmentName.
                var sqlBuilder = new StringBuilder();

                // ----------------------
                // BASE SELECT
                // ----------------------
                sqlBuilder.Append(@"SELECT u.id AS Id, 
                                        COALESCE(
                                            NULLIF(u.display_name, ''), 
                                            CONCAT(u.first_name, ' ', u.last_name)
                                        ) AS DisplayName,
                                        u.country_code AS CountryCode,
										u.mobile_number AS MobileNumber,
                                        uo.user_type as UserType,
                                        u.employee_number AS Empcode,
                                        od.name AS Designation,
                                        os.name AS SectionName,
                                        pc.company_name AS CompanyName,
                                        d_fetch.name AS DepartmentName,
                                        ar.name AS RoleName,
                                        os.id AS SectionId, -- Start of Section object mapping
                                        os.name AS SectionName -- Populates UserSectionIdName.SectionName
                                        FROM users AS u
                                        INNER JOIN user_organisation AS uo ON u.id = uo.user_id
                                        LEFT JOIN organisation_designations AS od 
                                            ON od.id = u.designation_id AND od.status = @Status
                                        LEFT JOIN user_sections AS us
                                            ON us.user_id = u.id AND us.status = @Status
                                            AND us.organisation_id = @OrganisationId
                                        LEFT JOIN organisation_sections AS os
                                            ON os.id = us.section_id AND os.status = @Status
                                        LEFT JOIN user_mimeto_role AS ur_fetch 
                                            ON ur_fetch.user_id = u.id 
                                            AND ur_fetch.org_id = @OrganisationId
                                        LEFT JOIN mimeto_roles AS ar ON ar.id = ur_fetch.mimeto_role_id
                                        LEFT JOIN user_companies AS uc_fetch 
                                            ON uc_fetch.user_id = u.id AND uc_fetch.organisation_id = @OrganisationId
                                        LEFT JOIN ptw_companies AS pc ON pc.id = uc_fetch.ptw_company_id
                                        LEFT JOIN user_departments AS ud_fetch 
                                            ON ud_fetch.user_id = u.id AND ud_fetch.status = @Status
                                        LEFT JOIN departments AS d_fetch ON d_fetch.id = ud_fetch.department_id ");

                // ----------------------
                // JOINS
                // ----------------------
                if (mimetoRoleIds != null && mimetoRoleIds.Any())
                {
                    // Need to filter for specific active roles
                    sqlBuilder.Append(@"
                            INNER JOIN user_mimeto_role AS ur 
                                ON ur.user_id = u.id 
                               AND ur.org_id = uo.organisation_id 
                               AND ur.mimeto_role_id IN @MimetoRoleIds
                                ");
                }

                // Filter joins use their own aliases (ur for roles above, then i, ud, uc, uat),
                // separate from the *_fetch aliases that feed the displayed columns. An INNER JOIN
                // on a filter alias only decides which users appear. The displayed role and
                // department lists still come from the fetch joins, so they hold every role or
                // department the user has, not just the matching ones.
                if (userDropDownFilter.SiteId != null && userDropDownFilter.SiteId.Any())
                {
                    // A plain JOIN here is an inner join, restricted by SiteIds in the WHERE part.
                    // A user linked to two matching sites yields twice as many rows, and the
                    // dictionary mapping collapses them.
                    sqlBuilder.Append(" JOIN incident_sites AS i ON i.user_id = u.id ");
                }

                if (userDropDownFilter.DepartmentId != null && userDropDownFilter.DepartmentId.Any())
                {
                    // Only active department links count because of the status condition in the ON
                    // clause; the department ids themselves are checked later against
                    // DepartmentIds.
                    sqlBuilder.Append(@" INNER JOIN user_departments AS ud 
                                ON ud.user_id = u.id AND ud.status = @Status ");
                }

                if (userDropDownFilter.CompanyId != null)
                {
                    // The company join is added only when at least one id is positive. A list
                    // holding only zeros or negatives, such as [0], adds neither the join nor the
                    // matching condition below, so it behaves like no company filter. With [0, 5]
                    // both are added, and the whole list, zero included, goes into the IN clause.
                    if (userDropDownFilter.CompanyId.Any(x => x > 0))
                    {
                        sqlBuilder.Append(@" JOIN user_companies AS uc ON uc.user_id = u.id AND 
                                         uc.organisation_id = @OrganisationId ");
                    }
                }

                if (userDropDownFilter.AssetTypeId != null && userDropDownFilter.AssetTypeId.Any())
                {
                    // Only active asset-type links within this organisation qualify; the asset
                    // type ids are matched further down.
                    sqlBuilder.Append(@" JOIN user_asset_types AS uat ON uat.user_id = u.id AND 
                                         uat.organisation_id = @OrganisationId AND uat.status = @Status ");
                }

                // ----------------------
                // BASE WHERE
                // ----------------------
                sqlBuilder.Append(@" WHERE uo.organisation_id = @OrganisationId 
                                         AND uo.role_id IN (1,2,3) ");

                // ----------------------
                // FILTERS
                // ----------------------
                if (userDropDownFilter.SiteId != null && userDropDownFilter.SiteId.Any())
                {
                    // The WHERE clause begins just above with the organisation and the three
                    // role_id values, so every later filter can start with AND. Alias i exists
                    // only because the identical guard earlier appended its join; the two guards
                    // must stay the same or the SQL references an undefined alias. Each IN @Name
                    // relies on Dapper expanding a list parameter into a parameter list, and the
                    // non-empty guards keep an empty list from reaching that expansion.
                    sqlBuilder.Append(" AND i.incident_location_id IN @SiteIds ");
                }
                if (userDropDownFilter.DepartmentId != null && userDropDownFilter.DepartmentId.Any())
                {
                    // Pairs with the ud join added under the same guard; both checks must change
                    // together.
                    sqlBuilder.Append(" AND ud.department_id IN @DepartmentIds ");
                }
                if (userDropDownFilter.CompanyId != null)
                {
                    if (userDropDownFilter.CompanyId.Any(x => x > 0))
                    {
                        // Pairs with the uc join, whose guard also requires a positive id, so the
                        // two conditions stay in step.
                        sqlBuilder.Append(" AND uc.ptw_company_id IN @CompanyId ");
                    }
                }
                if (userDropDownFilter.AssetTypeId != null && userDropDownFilter.AssetTypeId.Any())
                {
                    // Pairs with the uat join added under the same guard.
                    sqlBuilder.Append(" AND uat.asset_type_id IN @AssetTypeId ");
                }
                if (userDropDownFilter.UserType != null && userDropDownFilter.UserType.Any())
                {
                    // No join is needed because uo is in the base query; the values arrive as the
                    // ToString() text of each UserType element, built in the parameters below.
                    sqlBuilder.Append(" AND uo.user_type IN @UserTypes ");
                }
                if (userDropDownFilter.ExcludedRoleId != null && userDropDownFilter.ExcludedRoleId.Any())
                {
                    // Removes any user who holds one of the excluded roles in this organisation,
                    // even if that user also holds an allowed role. NOT EXISTS tests this without
                    // adding rows to the result.
                    sqlBuilder.Append(@"
                        AND NOT EXISTS (
                            SELECT 1
                            FROM user_mimeto_role ur2
                            WHERE ur2.user_id = u.id
                              AND ur2.org_id = uo.organisation_id
                              AND ur2.mimeto_role_id IN @ExcludedRoleIds)");
                }
                if (userDropDownFilter.ZoneId != null && userDropDownFilter.ZoneId.Any())
                {
                    // Keeps users linked to at least one site that zone_sites maps, with an active
                    // row for this organisation, to one of the given zones. Being an EXISTS test,
                    // it adds no rows, unlike the site join above.
                    sqlBuilder.Append(@"
                        AND EXISTS (
                            SELECT 1 
                            FROM incident_sites inc_s
                            INNER JOIN zone_sites zs ON zs.site_id = inc_s.incident_location_id
                            WHERE inc_s.user_id = u.id 
                              AND zs.zone_id IN @ZoneId
                              AND zs.organisation_id = @OrganisationId
                              AND zs.status = @Status
                        )");
                }
                if (userDropDownFilter.AreaId != null && userDropDownFilter.AreaId.Any())
                {
                    // Keeps users with a site mapped to one of the given areas through an active
                    // area_sites row; unlike the zone test, area_sites is not limited by
                    // organisation_id here.
                    sqlBuilder.Append(@"
                        AND EXISTS (
                            SELECT 1 
                            FROM incident_sites inc_s
                            INNER JOIN area_sites ars ON ars.site_id = inc_s.incident_location_id
                            WHERE inc_s.user_id = u.id 
                              AND ars.area_id IN @AreaId 
                              AND ars.status = @Status
                        )");
                }
                if (userDropDownFilter.SectionId != null && userDropDownFilter.SectionId.Any())
                {
                    // Narrows users to those with an active section link in one of the given
                    // sections. Because this is an EXISTS test, the Sections list still receives
                    // every active section from the left join, not only the matching ones.
                    sqlBuilder.Append(@"
                        AND EXISTS (
                            SELECT 1 
                            FROM user_sections us_sec
                            WHERE us_sec.user_id = u.id 
                              AND us_sec.section_id IN @SectionId 
                              AND us_sec.organisation_id = @OrganisationId
                              AND us_sec.status = @Status
                        )");
                }
                if (userDropDownFilter.MimetoModuleId != null && userDropDownFilter.MimetoModuleId > 0)
                {
                    // Applies only when MimetoModuleId has a positive value. A null or zero value
                    // skips the module test entirely, and CategoryIds is then ignored because its
                    // condition lives inside this EXISTS.
                    sqlBuilder.Append(@"
                        AND EXISTS (
                            SELECT 1
                            FROM user_module_type_mapping umtm
                            WHERE umtm.user_id = u.id
                              AND umtm.organisation_id = uo.organisation_id
                              AND umtm.module_id = @MimetoModuleId
                              AND umtm.status = @Status");

                    if (userDropDownFilter.CategoryIds != null && userDropDownFilter.CategoryIds.Any())
                    {
                        // A mapping row with module_type_id 0 matches any category. For example,
                        // CategoryIds [4, 7] accepts mapping rows whose type is 0, 4 or 7.
                        sqlBuilder.Append(@"
                              AND (
                                    umtm.module_type_id = 0
                                    OR umtm.module_type_id IN @CategoryIds
                                  )");
                    }

                    // Closes the EXISTS opened above and is appended whether or not the category
                    // clause was, so the parentheses balance in both cases.
                    sqlBuilder.Append(@"
                        )");
                }
                // These closing conditions apply to every filter combination: the user and the
                // organisation link must be active, and the link must be verified and flagged
                // is_active. The statement ends with a semicolon here, so no clause may be
                // appended after it.
                sqlBuilder.Append(@" AND u.status = @Status
                                        AND uo.status = @Status 
                                        AND uo.verification_status = @VerificationStatus 
                                        AND uo.status = @Status and uo.is_active=1;");

                // ----------------------
                // EXECUTE QUERY
                // ----------------------
                isOpened = OpenConnection();
                // Every name any optional clause may reference is supplied unconditionally, so
                // whichever combination of clauses was appended finds its parameters. Status and
                // VerificationStatus are sent as the integer values of their enums. UserTypes is
                // null when UserType is null.
                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    VerificationStatus = (int)VerificationStatus.Verified,
                    SiteIds = userDropDownFilter.SiteId,
                    MimetoRoleIds = mimetoRoleIds,
                    DepartmentIds = userDropDownFilter.DepartmentId,
                    UserTypes = userDropDownFilter.UserType?.Select(u => u.ToString()).ToList(),
                    ExcludedRoleIds = userDropDownFilter.ExcludedRoleId,
                    CompanyId = userDropDownFilter.CompanyId,
                    AssetTypeId = userDropDownFilter.AssetTypeId,
                    MimetoModuleId = userDropDownFilter.MimetoModuleId,
                    CategoryIds = userDropDownFilter.CategoryIds,
                    ZoneId = userDropDownFilter.ZoneId,
                    AreaId = userDropDownFilter.AreaId,
                    SectionId = userDropDownFilter.SectionId,
                };

                // Keyed by user id, it holds the single merged object per user while the mapping
                // callback sees that user's repeated rows.
                var userDictionary = new Dictionary<int, UsersDropDownDBO>();

                // ----------------------
                // MAP RESULTS (MULTI MAPPING)
                // ----------------------
                _conn.Query<UsersDropDownDBO, string, string, UserSectionIdName, UsersDropDownDBO>(
                    sqlBuilder.ToString(),
                    (user, deptName, roleName, section) =>
                    {
                        // Dapper calls this lambda once per row, splitting the columns at
                        // DepartmentName, RoleName and SectionId into the user object, two plain
                        // strings and a section object. The first row for a user id supplies the
                        // object that is kept, and the user objects built for later rows of that
                        // id are dropped. Query buffers by default, so every row passes through
                        // here before Query returns, even though its return value is ignored; with
                        // buffered: false nothing would be enumerated and the dictionary would
                        // stay empty.
                        if (!userDictionary.TryGetValue(user.Id, out var existingUser))
                        {
                            existingUser = user;
                            // Gives the kept object empty, non-null lists before any row's values
                            // are added, so the Contains and Any checks below never meet a null
                            // list.
                            existingUser.RoleName = new List<string>();
                            existingUser.DepartmentName = new List<string>();
                            existingUser.Sections = new List<UserSectionIdName>(); // Initialize Sections list
                            userDictionary.Add(existingUser.Id, existingUser);
                        }

                        // Add unique Role
                        if (!string.IsNullOrWhiteSpace(roleName) && !existingUser.RoleName.Contains(roleName))
                        {
                            // Null or blank names, as from an unmatched left join, are skipped. A
                            // user with two roles and three departments arrives on six rows, and
                            // these checks leave two role names and three department names.
                            existingUser.RoleName.Add(roleName);
                        }

                        // Add unique Department
                        if (!string.IsNullOrWhiteSpace(deptName) && !existingUser.DepartmentName.Contains(deptName))
                        {
                            // Duplicates are compared by exact string, so the same department name
                            // reached through different rows is stored once.
                            existingUser.DepartmentName.Add(deptName);
                        }

                        // Add unique Section
                        if (section != null && section.SectionId.HasValue && section.SectionId.Value > 0
         && !existingUser.Sections.Any(s => s.SectionId == section.SectionId))
                        {
                            // A row without a section arrives with a null object or a null
                            // SectionId and is skipped, as is a non-positive id. Sections are
                            // compared by id only, so the first name seen for an id is the one
                            // kept.
                            existingUser.Sections.Add(section);
                        }

                        // This value feeds Dapper's result sequence, which is not used; the
                        // dictionary is the real output.
                        return existingUser;
                    },
                    parameters,
                    splitOn: "DepartmentName,RoleName,SectionId"
                );

                // ----------------------
                // FINAL ORDERED RESULT
                // ----------------------
                return userDictionary.Values
                    .OrderBy(u => u.DisplayName)
                    .ToList();
            }
            finally
            {
                // The return expression, including the DisplayName sort, is fully evaluated before
                // this runs, and a null DisplayName sorts first under the default comparer.
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every photo row for the user, or an empty list when there are none. The query is
        /// awaited inside try, so the finally block runs only after it completes.
        /// </summary>
        public async Task<List<UserPhotos>> GetUserPhotosByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                string sqlQuery = @"SELECT id AS Id,
                                    media_url AS MediaUrl,
                                    user_id AS UserId 
                                    FROM user_photos 
                                    WHERE user_id = @userId;";

                var param = new { userId = userId };
                isOpened = OpenConnection();
                var userPhotos = (await _conn.QueryAsync<UserPhotos>(sqlQuery, param)).ToList();

                return userPhotos;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists attachments tied to the user as an entity: rows whose entity_type is
        /// UserAssociatedDocuments and whose entity_id is the user id.
        /// </summary>
        public async Task<List<IncidentHistoryAttachmentDBO>> GetUserAssociatedAttachments(int userId)
        {
            bool isOpened = false;
            try
            {
                string sqlQuery = @"SELECT a.id AS Id, 
                                a.entity_type AS EntityType, 
                                a.entity_id AS EntityId,
                                a.attachment_type AS AttachmentTypeName,
                                a.path AS Path,
                                a.file_name AS FileName
                                FROM attachments AS a 
                                WHERE a.entity_type = @EntityType AND a.entity_id = @UserId;";

                // Dapper sends the enum value as its underlying integer, which is what entity_type
                // is compared with.
                var param = new
                {
                    UserId = userId,
                    EntityType = EntityType.UserAssociatedDocuments
                };

                isOpened = OpenConnection();
                var userPhotos = (await _conn.QueryAsync<IncidentHistoryAttachmentDBO>(sqlQuery, param)).ToList();

                return userPhotos;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every attachment whose created_by is the user, of any entity type, so it can
        /// span more rows than GetUserAssociatedAttachments.
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> GetUserAttachments(int userId)
        {
            bool isOpened = false;
            try
            {
                string sqlQuery = @"SELECT a.id AS Id, 
                                a.entity_type AS EntityType, 
                                a.entity_id AS EntityId,
                                a.attachment_type AS AttachmentTypeName,
                                a.path AS Path,
                                a.file_name AS FileName
                                FROM attachments AS a
                                WHERE a.created_by = @UserId;";

                var param = new
                {
                    UserId = userId,
                    EntityType = EntityType.UserAssociatedDocuments
                };

                isOpened = OpenConnection();
                var userPhotos = _conn.Query<IncidentHistoryAttachmentDBO>(sqlQuery, param, buffered: true).ToList();

                return userPhotos;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user's company link within one organisation, or null when there is none. If
        /// several rows match, the first one returned without an ORDER BY is taken.
        /// </summary>
        public PTWUserCompanyDBO GetUserCompanyRecordBy(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                var sqlQuery = @"SELECT user_id AS UserId,
                                        organisation_id AS OrganisationId,
                                        ptw_company_id AS CompanyId
                                        FROM user_companies 
                                        WHERE user_id = @UserId AND organisation_id = @OrganisationId;";

                var param = new
                {
                    UserId = userId,
                    OrganisationId = orgId
                };

                isOpened = OpenConnection();
                var userCompany = _conn.Query<PTWUserCompanyDBO>(sqlQuery, param, buffered: true).FirstOrDefault();

                return userCompany;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Works as an existence check: it returns the stored short code when an organisation has
        /// the given one, and null otherwise.
        /// </summary>
        public string GetOrganisationShortCode(string OrganisationShortCode)
        {
            bool isOpened = false;

            try
            {
                var sqlQuery = @"SELECT o.short_code
                                        from organisations as o
                                where o.short_code = @OrganisationShortCode";

                var param = new
                {
                    OrganisationShortCode = OrganisationShortCode
                };

                isOpened = OpenConnection();
                var shortCode = _conn.Query<string>(sqlQuery, param, buffered: true).FirstOrDefault();

                return shortCode;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns each user id once, because of DISTINCT, for active, is_active links to the
        /// organisation with receive_all_ptw_notification set; the list is empty when none match.
        /// </summary>
        public List<int> GetUsersForPTWNotifications(int orgId)
        {
            bool isOpened =false;

            try
            {
                string sqlQuery = @"SELECT DISTINCT(user_id)
                                    FROM user_organisation
                                    WHERE organisation_id = @orgId AND receive_all_ptw_notification = 1 AND status = @Status AND is_active=1;";

                var param = new
                {
                    orgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                var users = _conn.Query<int>(sqlQuery, param, buffered: true).ToList() ;

                return users;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes the user's preference rows and returns the number of rows deleted, 0 when there
        /// were none.
        /// </summary>
        public int DeleteUserAppPreference(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM app_user_preferences
                                    WHERE user_id = @userId";

                isOpened = OpenConnection();
                var param = new
                {
                    userId = userId
                };

                var userPreference = _conn.Execute(sqlQuery, param);

                return userPreference;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes the user from the field staff of every incident in all organisations; the method
        /// below limits this to one organisation.
        /// </summary>
        public int DeleteFromIncidentFieldstaff(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM incident_field_staff
                                    WHERE user_id = @userId";

                isOpened = OpenConnection();
                var param = new
                {
                    userId = userId
                };

                var fieldStaff = _conn.Execute(sqlQuery, param);

                return fieldStaff;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public int DeleteFromIncidentFieldstaffByUserIdAndOrgId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                // The ids are selected through a derived table, alias c, because MySQL rejects a
                // DELETE whose subquery reads the target table directly. Wrapping the subquery
                // makes MySQL materialise the id list first, and the join on incidents confines it
                // to orgId.
                var sqlQuery = @"DELETE FROM incident_field_staff
                                        WHERE id IN (SELECT Id FROM 
                                        (SELECT DISTINCT ifs.id AS Id 
                                        FROM incident_field_staff as ifs 
                                        INNER JOIN incidents as i on i.id = ifs.incident_id 
                                        WHERE i.organisation_id= @orgId and ifs.user_id = @userId) AS c);";

                isOpened = OpenConnection();

                var param = new
                {
                    userId = userId,
                    orgId = orgId
                };

                var FieldStaff = _conn.Execute(sqlQuery, param);

                return FieldStaff;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Deletes the user's company links in every organisation; the next method limits this to
        /// one organisation.
        /// </summary>
        public int DeleteFromUserCompanies(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM user_companies
                            WHERE user_id = @userId";

                isOpened = OpenConnection();
                var param = new
                {
                    userId = userId
                };

                var userCompany = _conn.Execute(sqlQuery, param);

                return userCompany;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the number of links deleted, 0 when the user had no company link in that
        /// organisation.
        /// </summary>
        public int DeleteFromUserCompaniesByUserIdAndOrgId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM user_companies
                            WHERE user_id = @userId AND organisation_id = @orgId;";

                isOpened = OpenConnection();

                var param = new
                {
                    userId = userId,
                    orgId = orgId
                };

                var userCompany = _conn.Execute(sqlQuery, param);

                return userCompany;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes all job designation rows for the user and returns how many were deleted.
        /// </summary>
        public int DeleteFromUserJobDesignation(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM ptw_user_job_designations
                            WHERE user_id = @userId";

                isOpened = OpenConnection();

                var param = new
                {
                    userId = userId
                };

                var jobDesignationUser = _conn.Execute(sqlQuery, param);

                return jobDesignationUser;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes the user from all ptw_tertiary_status_users rows and returns the deleted count.
        /// </summary>
        public int DeleteFromPtwTertiaryStatusTable(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM ptw_tertiary_status_users
                            WHERE user_id = @userId";

                isOpened = OpenConnection();
                var param = new
                {
                    userId = userId
                };

                var ptwTertiaryStatusUsers = _conn.Execute(sqlQuery, param);

                return ptwTertiaryStatusUsers;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of organisations whose owner_id is this user. UpdateOrganisationOwner
        /// and CloseOrganiation are the methods here that change owner_id.
        /// </summary>
        public List<int> GetOrganisationIdssByUserId(int userId)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"SELECT id FROM organisations WHERE owner_id = @userId;";

                var param = new
                {
                    userId = userId
                };

                isOpened = OpenConnection();
                var organisations = _conn.Query<int>(sqlQuery, param, buffered: true).ToList();

                return organisations;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the first active portal user with an active, is_active link to the organisation,
        /// or null when there is none. With several matches, the one returned is not fixed without
        /// an ORDER BY. Statuses are compared with the literal 1 here rather than a parameter.
        /// </summary>
        public UserDBO GetPortalUserByOrgId(int orgId)
        {
            bool isOpened = false;

            try
            {
                var sqlQuery = @"SELECT u.id AS Id ,
                                    u.first_name AS FirstName,
                                    u.lASt_name AS LAStName,
                                    u.display_name AS DisplayName,
                                    u.email AS Email
                                FROM users AS u
                                INNER JOIN user_organisation AS uo ON uo.user_id=u.id
                                WHERE uo.organisation_id = @orgId AND is_portal_user = 1 AND u.status = 1 AND uo.status = 1 AND uo.is_active=1;";
                isOpened = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                var user = _conn.Query<UserDBO>(sqlQuery, param, buffered: true).FirstOrDefault();

                return user;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Makes portalUser both user_id and owner_id of the organisation and copies its email.
        /// portalUser is dereferenced, so a null from GetPortalUserByOrgId must be handled before
        /// calling. Returns the affected row count, 0 when no organisation has orgId.
        /// </summary>
        public int UpdateOrganisationOwner(UserDBO portalUser, int orgId)
        {
            bool isOpened = false;

            try
            { 
                // The timestamp is taken in UTC from the application clock, not the database
                // clock.
                var modifiedAt = DateTime.UtcNow;

                string sqlQuery = @"UPDATE organisations 
                                    SET user_id = @UserId,
                                        owner_id = @UserId,
                                        email = @Email,
                                        modified_at = @ModifiedAt
                                    WHERE id = @OrgId";

                var param = new
                {
                    UserId = portalUser.Id,
                    Email = portalUser.Email,
                    ModifiedAt = modifiedAt,
                    OrgId = orgId
                };
                isOpened = OpenConnection();
                var updatingOrgStatus = _conn.Execute(sqlQuery, param);

                return updatingOrgStatus;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Clears both owner columns to NULL and sets is_close_organisation while keeping the row
        /// itself. Returns the affected row count.
        /// </summary>
        public int CloseOrganiation(int orgId)
        {
            bool isOpened = false;

            try
            {
                var modifiedAt = DateTime.UtcNow;

                string sqlQuery = @"UPDATE organisations 
                                    SET user_id = NULL,
                                        owner_id = NULL,
                                        is_close_organisation = 1,
                                        modified_at = @ModifiedAt
                                    WHERE id = @OrgId";

                var param = new
                {
                    ModifiedAt = modifiedAt,
                    OrgId = orgId
                };
                isOpened = OpenConnection();
                var updatingOrgStatus = _conn.Execute(sqlQuery, param);

                return updatingOrgStatus;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one role link for a user in an organisation; the statement does not look for an
        /// existing identical row first.
        /// </summary>
        public void InsertUserMimetoRoles(UserMimetoRoleDBO userMimetoRole)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"INSERT INTO user_mimeto_role (user_id, mimeto_role_id, org_id)
                         VALUES (@UserId, @MimetoRoleId, @OrgId);";

                var param = new
                {
                    UserId = userMimetoRole.UserId,
                    MimetoRoleId = userMimetoRole.MimetoRoleId,
                    OrgId = userMimetoRole.OrgId
                };

                isOpened = OpenConnection();
                _conn.Execute(sqlQuery, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes a single role link by its row id, not by user id, and reports nothing when no
        /// row matches.
        /// </summary>
        public void DeleteUserMimetoRoles(int id)
        {
            bool isOpened = false;

            try
            {
                string sqlQuery = @"DELETE FROM user_mimeto_role WHERE id = @Id;";

                isOpened = OpenConnection();
                _conn.Execute(sqlQuery, new {Id = id});
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

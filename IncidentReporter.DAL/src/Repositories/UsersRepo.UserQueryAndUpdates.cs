/*
 * Builds and runs the MySQL query that lists an organisation's users with filters, search, sorting
 * and paging, and holds the simpler user reads, updates and deletes that go through Dapper on the
 * shared _conn. The private Append helpers each add one part of a single StringBuilder statement:
 * joins, a WHERE block with optional filters, GROUP BY, ORDER BY, then LIMIT with a FOUND_ROWS()
 * count, so SQL grammar fixes the order they must be called in. BuildQueryParameters supplies
 * every @name those parts can reference in one anonymous object. ExecuteQuery reads either one
 * result set or a rows-plus-count pair, using the same paging test as the LIMIT step. Each public
 * method except UpdateVisitorUserDetails opens the connection through OpenConnection and passes
 * its result to CloseConnection in a finally block; UpdateVisitorUserDetails runs inside the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Text;
using System.Web;
using System.Web.ModelBinding;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Appends FROM and the joins for the user list. The aliases introduced here (u, c, uo, o,
        /// od, puc, pc, dfs, ud, d, ur, ora, ar, plus us and os when sections are included) are
        /// what the WHERE, search and order fragments refer to, so a fragment naming an alias may
        /// only be appended when its join is. The one-to-many left joins, such as departments,
        /// companies and division staff, can give several rows per user, which AppendGroupByClause
        /// later collapses.
        /// </summary>
        private static void AppendFromAndJoinClauses(StringBuilder query, UsersFilter usersFilter)
        {
            // The inner joins on user_mimeto_role and organisation_mimeto_role drop users who have no
            // role mapped to the organisation.
            query.Append(@"
    from users AS u
    left join countries AS c on c.id=u.country_id
    join user_organisation AS uo on uo.user_id=u.id
    join organisations AS o on o.id=uo.organisation_id
    LEFT JOIN organisation_designations AS od
        ON od.id = u.designation_id
        AND od.organisation_id = o.id
        AND od.status = 1
    LEFT JOIN user_companies puc ON puc.user_id = u.id 
              AND puc.organisation_id = o.id
    LEFT JOIN ptw_companies pc ON pc.id = puc.ptw_company_id 
            AND pc.status = @RecordStatus AND pc.is_active = @RecordStatus
    left join division_field_staff AS dfs on dfs.user_id=u.id
    LEFT JOIN user_departments ud ON 
        ud.user_id = u.id AND
        ud.organisation_id = o.id AND
        ud.status = 1
    LEFT JOIN departments d ON d.id = ud.department_id AND d.status = 1
    INNER JOIN user_mimeto_role AS ur ON ur.user_id = u.id AND ur.org_id = o.id
    INNER JOIN organisation_mimeto_role AS ora 
        ON ora.mimeto_role_id = ur.mimeto_role_id 
        AND ora.organisation_id = ur.org_id
    LEFT JOIN mimeto_roles AS ar ON ar.id = ur.mimeto_role_id");

            // Sections are joined only on request. BuildSearchConditions checks the same flag
            // before naming os, because os.name would be an unknown column without this join.
            if (usersFilter.IncludeSectionDetails)
            {
                query.Append(@"
    LEFT JOIN user_sections us ON us.user_id = u.id
        AND us.organisation_id = o.id AND us.status = 1
    LEFT JOIN organisation_sections os ON os.id = us.section_id
        AND os.organisation_id = o.id AND os.status = 1");
            }

            // Keeps only users with at least one incident site in @LocationIds. The derived table
            // groups by user_id, so a user with sites in two of the listed locations joins once
            // rather than once per site.
            if (usersFilter.LocationId != null)
            {
                query.Append(@"
    JOIN (
        SELECT user_id FROM incident_sites
        WHERE incident_location_id IN @LocationIds
        GROUP BY user_id
    ) AS s ON s.user_id = u.id");
            }
        }

        private static void AppendWhereClause(StringBuilder query, UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            // ar.status is tested here rather than in the LEFT JOIN. A row whose role has no
            // matching mimeto_roles entry has NULL ar columns, fails this test and is dropped.
            query.Append(@"
        WHERE uo.organisation_id IN @OrgIds
        AND uo.verification_status != @verificationStatus
        AND uo.status = 1
        AND ar.status = @RecordStatus
        AND u.status = 1
        AND (
            (u.mobile_number IS NOT NULL AND u.mobile_number <> '')
            OR (u.user_uid IS NOT NULL AND u.user_uid <> '')
            OR (u.email IS NOT NULL AND u.email <> '')
        )");

            // The optional filters must follow the fixed block, because each one starts with AND.
            AppendOptionalFilters(query, usersFilter, userDetails);
        }

        /// <summary>
        /// Each optional filter is appended only when its property is set, and each begins with
        /// AND, so any combination chains onto the fixed block. For DepartmentId and SectionId, an
        /// empty list also means no filter. For DivisionId and RoleId, an empty but non-null list
        /// still appends its IN clause.
        /// </summary>
        private static void AppendOptionalFilters(StringBuilder query, UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            if (usersFilter.IsActive != null)
            {
                query.Append(" AND uo.is_active= @IsActive ");
            }
            if (usersFilter.DivisionId != null)
            {
                query.Append(" AND dfs.division_id in @DivisionIds ");
            }
            if (usersFilter.RoleId != null)
            {
                // The role filter uses its own aliases inside EXISTS instead of narrowing ur and
                // ar. A user holding any listed role therefore keeps all joined role rows, and the
                // ar.name search still sees every role the user has.
                query.Append(@" AND EXISTS (
                    SELECT 1
                    FROM user_mimeto_role ur_filter
                    INNER JOIN organisation_mimeto_role ora_filter
                        ON ora_filter.mimeto_role_id = ur_filter.mimeto_role_id
                        AND ora_filter.organisation_id = ur_filter.org_id
                    INNER JOIN mimeto_roles ar_filter
                        ON ar_filter.id = ur_filter.mimeto_role_id
                    WHERE ur_filter.user_id = u.id
                        AND ur_filter.org_id = o.id
                        AND ur_filter.mimeto_role_id IN @RoleIds
                        AND ar_filter.status = @RecordStatus
                ) ");
            }

            if (usersFilter.Status != null)
            {
                query.Append(" AND u.status = @Status");
            }

            // Applied only when both bounds are set, and both bounds are inclusive. A single bound
            // on its own adds nothing.
            if (usersFilter.FromDateForContractExpiry != null && usersFilter.ToDateForContractExpiry != null)
            {
                query.Append(@" AND uo.contract_expires_on >= @FromDateForContractExpiry 
                AND uo.contract_expires_on <= @ToDateForContractExpiry ");
            }

            if (usersFilter.DepartmentId != null && usersFilter.DepartmentId.Any())
            {
                // EXISTS keeps this filter separate from the ud and d left joins, so the row still
                // carries the user's other departments for search and display.
                query.Append(" AND EXISTS (SELECT 1 FROM user_departments ud2 WHERE ud2.user_id = u.id AND ud2.organisation_id = o.id AND ud2.status = 1 AND ud2.department_id IN @DepartmentIds) ");
            }

            if (usersFilter.SectionId != null && usersFilter.SectionId.Any())
            {
                // Uses its own alias us2, so this filter works even when IncludeSectionDetails is
                // false and us and os are not joined.
                query.Append(@" AND EXISTS (SELECT 1 FROM user_sections us2
                    WHERE us2.user_id = u.id AND us2.organisation_id = o.id
                    AND us2.status = 1 AND us2.section_id IN @SectionIds) ");
            }

            // If both fetch-all flags are true, both role conditions are added. @AppRoleIds (1, 3)
            // and @PortalRoleIds (2) share no id, so no row can satisfy both.
            if (usersFilter.IsFetchAllAppUsers != null && (bool)usersFilter.IsFetchAllAppUsers)
            {
                query.Append(@" AND uo.role_id IN @AppRoleIds ");
            }

            if (usersFilter.IsFetchAllPortalUsers != null && (bool)usersFilter.IsFetchAllPortalUsers)
            {
                query.Append(@" AND uo.role_id = @PortalRoleIds ");
            }

            AppendCompanyFilter(query, usersFilter, userDetails);
            AppendSearchFilter(query, usersFilter);
        }

        private static void AppendCompanyFilter(StringBuilder query, UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            if (usersFilter.CompanyId == null) return;
            // A null value under the key becomes an empty string, which matches neither type name.
            string userType = userDetails["user_type"]?.ToString() ?? string.Empty;

            // When the list contains -1, only Contractor and Employee get a condition; every other
            // user type gets no company filter. For example, user_type "Visitor" with CompanyId
            // [-1, 4] adds nothing.
            if (usersFilter.CompanyId.Contains(-1))
            {
                if (userType.Equals("Contractor", StringComparison.OrdinalIgnoreCase))
                {
                    query.Append(" AND puc.ptw_company_id = @CompanyId ");
                }
                else if(userType.Equals("Employee", StringComparison.OrdinalIgnoreCase))
                {
                    query.Append(" AND puc.ptw_company_id IN @CompanyIds ");
                }
            }
            else if (usersFilter.CompanyId.Any())
            {
                if (userType.Equals("Contractor", StringComparison.OrdinalIgnoreCase))
                {
                    query.Append(" AND puc.ptw_company_id = @CompanyId ");
                }
                else
                {
                    query.Append(" AND puc.ptw_company_id IN @CompanyIds ");
                }
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only term adds no condition, even though
        /// BuildQueryParameters still wraps it in percent signs.
        /// </summary>
        private static void AppendSearchFilter(StringBuilder query, UsersFilter usersFilter)
        {
            if (string.IsNullOrWhiteSpace(usersFilter.SearchTerm)) return;

            string searchConditions = BuildSearchConditions(usersFilter);
            query.Append(" and ");
            query.Append(searchConditions);
        }

        private static string BuildSearchConditions(UsersFilter usersFilter)
        {
            string nameSearch = "u.display_name LIKE @SearchTerm";
            string mobileSearch = "OR u.mobile_number LIKE @SearchTerm";
            string countryCodeSearch = "OR c.phone_code LIKE @SearchTerm";
            string departmentSearch = "OR d.name LIKE @SearchTerm";
            string sectionSearch = usersFilter.IncludeSectionDetails
                ? "OR os.name LIKE @SearchTerm"
                : string.Empty;
            string roleSearch = "OR ar.name LIKE @SearchTerm";
            string employeeNumberSearch = "OR u.employee_number LIKE @SearchTerm";
            string emailSearch = "OR u.email LIKE @SearchTerm";
            string userCreationSourceSearch = "OR uo.user_creation_source LIKE @SearchTerm";

            // created and modified are converted from '+00:00' into the organisation's offset.
            // They are then rendered as day, abbreviated month name, four-digit year and 12-hour
            // time with AM/PM, so a search like "Mar" matches any user created or modified in
            // March.
            return $"({nameSearch} {mobileSearch} {countryCodeSearch}" +
                   " OR date_format(CONVERT_TZ(u.created, '+00:00', " +
                   "\r\n                        @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm" +
                   " OR date_format(CONVERT_TZ(u.modified, '+00:00', " +
                   "\r\n                        @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @SearchTerm" +
                   $" {departmentSearch} OR od.name LIKE @SearchTerm {sectionSearch} {roleSearch}" +
                   $" {employeeNumberSearch} {emailSearch} {userCreationSourceSearch})";
        }

        /// <summary>
        /// Grouping by the primary key collapses the duplicate rows from the one-to-many left joins
        /// into one row per user. It must come after WHERE and before ORDER BY.
        /// </summary>
        private static void AppendGroupByClause(StringBuilder query)
        {
            query.Append(@" group by u.id ");
        }

        /// <summary>
        /// Falls back to display name ascending when no sorting is requested or when no requested
        /// column maps to a database column, so the statement always has an ORDER BY.
        /// </summary>
        private void AppendOrderByClause(StringBuilder query, UsersFilter usersFilter)
        {
            if (usersFilter.SortingColumn != null &&
                usersFilter.SortingOrder != null &&
                usersFilter.SortingOrder.Any())
            {
                var orderClauses = BuildOrderClauses(usersFilter);

                if (orderClauses.Count > 0)
                {
                    query.Append($" ORDER BY {string.Join(", ", orderClauses)}");
                }
                else
                {
                    query.Append(" ORDER BY u.display_name ASC");
                }
            }
            else
            {
                query.Append(" ORDER BY u.display_name ASC");
            }
        }

        /// <summary>
        /// Walks SortingOrder by index and reads SortingColumn at the same index, so SortingColumn
        /// must hold at least as many entries as SortingOrder; extra columns are ignored. A column
        /// that ReturnDBColumnName maps to null or empty is skipped entirely, direction included.
        /// </summary>
        private List<string> BuildOrderClauses(UsersFilter usersFilter)
        {
            var orderClauses = new List<string>();

            for (int i = 0; i < usersFilter.SortingOrder.Count; i++)
            {
                string column = usersFilter.SortingColumn[i];
                string order = usersFilter.SortingOrder[i];
                string dbColumn = ReturnDBColumnName(column);

                if (!string.IsNullOrEmpty(dbColumn))
                {
                    // Any value other than DESC, compared case-insensitively, becomes ASC, so only
                    // those two keywords reach the SQL. For example, "desc" gives DESC and "down"
                    // gives ASC.
                    order = string.Equals(order, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                    // IsActiveUser's direction is inverted after normalising: a requested "asc"
                    // becomes "ASC" and is then emitted as DESC.
                    if (column.Equals("IsActiveUser", StringComparison.OrdinalIgnoreCase))
                    {
                        order = order.Equals("ASC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                    }

                    orderClauses.Add($"{dbColumn} {order}");
                }
            }

            return orderClauses;
        }

        /// <summary>
        /// MySQL's LIMIT offset,count uses PageNumber as a row offset: PageNumber 20 with PageLimit
        /// 10 returns rows 21 to 30, and PageLimit 0 returns no rows. The trailing SELECT
        /// FOUND_ROWS() forms a second result set. ExecuteQuery repeats this exact test to decide
        /// whether to read two result sets, so both tests must stay identical.
        /// </summary>
        private static void AppendPaginationClause(StringBuilder query, UsersFilter usersFilter)
        {
            if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
            {
                query.Append(" LIMIT @PageNumber,@PageLimit;");
                query.Append(" SELECT FOUND_ROWS();");
            }
        }

        /// <summary>
        /// Collects one parameter object for whatever fragments were appended, so fragments can be
        /// added or left out without changing this method.
        /// </summary>
        private object BuildQueryParameters(UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            // The time zone comes from the first OrgId only, so with several organisations all
            // date searches use that one organisation's offset.
            var organization = new OrganisationRepo(_conn)
                                    .GetTimeZoneByOrgId(usersFilter.OrgId.FirstOrDefault());
            // FindSystemTimeZoneById throws when the id is unknown. BaseUtcOffset is the standard
            // offset with no daylight-saving adjustment, so during daylight saving the searchable
            // times are off by that shift.
            TimeSpan offset = TimeZoneInfo.FindSystemTimeZoneById(organization).BaseUtcOffset;
            // Custom TimeSpan formats print no sign, so the sign is added by hand: 5:30 gives
            // "+05:30" and minus 3:00 gives "-03:00", the form CONVERT_TZ accepts.
            string offsetString = (offset >= TimeSpan.Zero ? "+" : "-") + offset.ToString(@"hh\:mm");

            // The requester's own company id, which feeds the Contractor branch of
            // AppendCompanyFilter. It is 0 when the key is missing or holds null.
            int contractorCompanyId = userDetails.ContainsKey("ptw_company_id") && userDetails["ptw_company_id"] != null
                ? Convert.ToInt32(userDetails["ptw_company_id"])
                : 0;

            // SearchTerm is wrapped in percent signs for contains matching; a null term becomes
            // "%%", but no search fragment is appended then. AppRoleIds is expanded by Dapper into
            // an IN list, while PortalRoleIds is a single value compared with "=".
            return new
            {
                OrgIds = usersFilter.OrgId,
                CompanyIds = usersFilter.CompanyId,
                verificationStatus = (int)VerificationStatus.Rejected,
                PageNumber = usersFilter.PageNumber,
                PageLimit = usersFilter.PageLimit,
                LocationIds = usersFilter.LocationId,
                RoleIds = usersFilter.RoleId,
                DivisionIds = usersFilter.DivisionId,
                DepartmentIds = usersFilter.DepartmentId,
                SectionIds = usersFilter.SectionId,
                OrgTimezoneOffset = offsetString,
                SearchTerm = "%" + usersFilter.SearchTerm + "%",
                CompanyId = contractorCompanyId,
                Status = usersFilter.Status,
                IsActive = usersFilter.IsActive,
                FromDateForContractExpiry = usersFilter.FromDateForContractExpiry,
                ToDateForContractExpiry = usersFilter.ToDateForContractExpiry,
                RecordStatus = RecordStatus.Active,
                AppRoleIds = new List<int> { 1, 3 },
                PortalRoleIds = 2
            };
        }

        /// <summary>
        /// With paging, reads the users and then the count, and Single throws unless the count set
        /// has exactly one row. Without paging, TotalRecords stays 0 rather than the row count, so
        /// callers should use Users.Count instead.
        /// </summary>
        private UsersResponseDto ExecuteQuery(string query, object parms, UsersFilter usersFilter)
        {
            var usersResponse = new UsersResponseDto();

            if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
            {
                var gridReader = _conn.QueryMultiple(query, parms);

                usersResponse.Users = gridReader
                    .Read<UserDBO>()
                    .ToList();

                usersResponse.TotalRecords = gridReader
                    .Read<int>()
                    .Single();
            }
            else
            {
                usersResponse.TotalRecords = 0;

                usersResponse.Users = _conn
                    .Query<UserDBO>(query, parms)
                    .ToList();
            }

            return usersResponse;
        }

        /// <summary>
        /// Returns the active KPI module mappings with their module names. TotalRecordCount is
        /// simply the number of rows returned.
        /// </summary>
        public async Task<KPIMimetoModuleResponseDTO> GetKPIMimetoModulesAsync()
        {
            var isOpened = false;
            try
            {
                string query = @"
                                 SELECT 
                                     kam.id AS Id,
                                     kam.mimeto_module_id AS MimetoModuleId,
                                     kam.created_on AS CreatedOn,
                                     kam.created_by AS CreatedBy,
                                     kam.modified_on AS ModifiedOn,
                                     kam.modified_by AS ModifiedBy,
                                     kam.status AS Status,
                                     am.name AS ModuleName
                                 FROM 
                                     kpi_mimeto_modules kam
                                 JOIN 
                                     mimeto_modules am ON kam.mimeto_module_id = am.id
                                 WHERE 
                                     kam.status = 1;";

                isOpened = OpenConnection();

                // Only the first result set is read, since the statement holds a single SELECT.
                // The reader is disposed before the finally block closes the connection.
                using (var reader = await _conn.QueryMultipleAsync(query))
                {
                    var kpiModules = (await reader.ReadAsync<KPIMimetoModuleDBO>()).ToList();

                    return new KPIMimetoModuleResponseDTO
                    {
                        KPIModules = kpiModules,
                        TotalRecordCount = kpiModules.Count
                    };
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<UserDBO> GetAllUsers(UsersInvolvedFilter usersFilter)
        {
            var isOpened = false;
            try
            {
                // The location test in WHERE rejects the NULL site columns that the LEFT JOIN
                // gives users without sites, so only users with a site in @LocationIds remain.
                // DISTINCT collapses users with several matching sites into one row. Only active
                // members are returned here, unlike the filterable list.
                var query = @"SELECT DISTINCT u.id as Id,
                               u.first_name as FirstName,
                               u.last_name as LastName,
                               u.display_name as DisplayName,
                               c.phone_code as CountryCode,
                               u.mobile_number as MobileNumber
                               from users as u
                               left join countries as c on c.id=u.country_id
                               join user_organisation as uo on uo.user_id=u.id
                               left join incident_sites as s on s.user_id=u.id
                               WHERE uo.organisation_id IN @OrgIds AND uo.verification_status!=@verificationStatus 
                               and u.status = 1
                               and ((u.mobile_number is not null and u.mobile_number <> '') or (u.user_uid is not null and u.user_uid <> '') or (u.email is not null and u.email <> '')) 
                               AND s.incident_location_id IN @LocationIds
                               AND uo.is_active=1";

                isOpened = OpenConnection();

                var parms = new
                {
                    OrgIds = usersFilter.OrgId,
                    verificationStatus = (int)VerificationStatus.Rejected,
                    LocationIds = usersFilter.LocationId
                };

                return _conn.Query<UserDBO>(query.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<UserDBO>> GetAppFilterUsers(UsersInvolvedFilter usersFilter)
        {
            var isOpened = false;
            try
            {
                var query = new StringBuilder();
                // AppendFormat still parses braces even without arguments, so a literal { or }
                // added to these fragments would throw FormatException.
                query.AppendFormat(@"SELECT u.id AS Id,
                   u.first_name AS FirstName,
                   u.last_name AS LastName,
                   u.display_name AS DisplayName,
                   c.phone_code AS CountryCode,
                   u.mobile_number AS MobileNumber,
                   uo.role_id AS Role,
                   od.id AS DivisionId,
                   od.division_name AS DivisionName");
                // The IsAppUser column names alias ud, which is joined only under the same
                // Subscriber test further down, so the two conditions must stay in step.
                if (usersFilter.Role != null && usersFilter.Role == Role.Subscriber)
                {
                    query.AppendFormat(@",
                       ud.is_app_user AS IsAppUser");
                }
                // The inner joins to division_field_staff and organisation_divisions drop users
                // with no division. Users in several divisions give several rows, which the GROUP
                // BY below reduces to one per user.
                query.AppendFormat(@",
                   o.id AS OrganisationId
                   FROM users AS u
                   LEFT JOIN countries AS c ON c.id = u.country_id
                   JOIN user_organisation AS uo ON uo.user_id = u.id
                   JOIN division_field_staff AS dfs ON dfs.user_id = u.id
                   JOIN organisations AS o ON o.id = uo.organisation_id
                   JOIN organisation_divisions AS od ON od.id = dfs.division_id");

                if (usersFilter.Role != null && usersFilter.Role == Role.Subscriber)
                {
                    query.AppendFormat(@" LEFT JOIN user_devices AS ud ON ud.user_id = u.id");
                }
                query.AppendFormat(@" WHERE uo.organisation_id IN @OrgIds 
                   AND uo.verification_status != @verificationStatus 
                   AND u.status = 1 
                   AND ((u.mobile_number IS NOT NULL AND u.mobile_number <> '') 
                        OR (u.user_uid IS NOT NULL AND u.user_uid <> '') 
                        OR (u.email IS NOT NULL AND u.email <> ''))
                   AND uo.is_active=1");
                // Subscriber means a device-flag lookup rather than a role filter, so only other
                // roles filter on uo.role_id. The matching RoleId parameter is null for
                // Subscriber.
                if (usersFilter.Role != null && usersFilter.Role != Role.Subscriber) query.AppendFormat(@" AND uo.role_id = @RoleId");
                if (usersFilter.LocationId != null) query.AppendFormat(@" AND EXISTS (SELECT 1 FROM incident_sites AS s WHERE s.user_id = u.id AND s.incident_location_id IN @LocationIds)");
                // A DivisionId of 0 is treated the same as null: no division filter.
                if (usersFilter.DivisionId != null && usersFilter.DivisionId != 0) query.AppendFormat(@" AND od.id = @DivisionId");
                query.AppendFormat(@" GROUP BY u.Id ORDER BY u.display_name ASC");

                isOpened = OpenConnection();

                var parms = new
                {
                    OrgIds = usersFilter.OrgId,
                    verificationStatus = (int)VerificationStatus.Rejected,
                    RoleId = (usersFilter.Role != null && usersFilter.Role != Role.Subscriber) ? (int?)usersFilter.Role : null,
                    LocationIds = usersFilter.LocationId,
                    DivisionId = usersFilter.DivisionId
                };

                return (await _conn.QueryAsync<UserDBO>((query.ToString()), parms)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdateUserDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                user.AnonymousReporting = user.AnonymousReporting ?? false;

                // In MySQL, CONCAT returns NULL if any argument is NULL. A null LastName therefore
                // drops the space: "Sam" plus null gives "Sam". An empty LastName gives "Sam "
                // with a trailing space, and a null FirstName makes display_name NULL.
                var query = @"UPDATE users u
                                    SET u.first_name=@FirstName,
                                        u.last_name=@LastName,
                                        u.father_name=@FatherName,
                                        u.display_name=CONCAT(@FirstName,COALESCE(CONCAT(' ',@LastName),'')),
                                        u.email=@Email,
                                        u.anonymous_reporting=@AnonymousReporting,
                                        u.city = @City,
                                        u.country = @Country,
                                        u.country_id = @CountryId,
                                        u.country_code = @CountryCode,
                                        u.mobile_number = @MobileNumber,
                                        u.whatsapp_country_code = @WhatsAppCountryCode,
                                        u.whatsapp_number = @WhatsAppNumber,
                                        u.address = @Address,
                                        u.pincode = @Pincode,
                                        u.employee_number = @EmployeeNumber,
                                        u.notification_sound_id = @NotificationSoundId,
                                        u.gender = COALESCE(@Gender, u.gender),
                                        u.user_uid = @UserUid
                                WHERE u.id=@Id";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction without opening or closing anything. The
        /// transaction must belong to _conn, and the caller owns commit and rollback.
        /// </summary>
        public int UpdateVisitorUserDetails(UserDBO user, MySqlTransaction transaction)
        {
            // NULLIF turns empty names into NULL and CONCAT_WS skips NULLs, so "Sam" with '' gives
            // "Sam" with no trailing space. Unlike UpdateUserDetails, modified is stamped by the
            // server in UTC.
            string query = @"
                UPDATE users
                SET first_name = @FirstName,
                    last_name = @LastName,
                    display_name = CONCAT_WS(' ', NULLIF(@FirstName, ''), NULLIF(@LastName, '')),
                    country_id = @CountryId,
                    country_code = @CountryCode,
                    mobile_number = @MobileNumber,
                    modified = UTC_TIMESTAMP()
                WHERE id = @Id;";

            return _conn.Execute(query, user, transaction);
        }

        /// <summary>
        /// ModifiedOn is set on the caller's object in UTC before the update, and the modified
        /// column takes that value.
        /// </summary>
        public int UpdateAzureUserDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                user.ModifiedOn = DateTime.UtcNow;
                user.AnonymousReporting = user.AnonymousReporting ?? false;

                var query = @"UPDATE users u
                                    SET u.first_name=@FirstName,
                                        u.last_name=@LastName,
                                        u.father_name=@FatherName,
                                        u.display_name=CONCAT(@FirstName,COALESCE(CONCAT(' ',@LastName),'')),
                                        u.email=@Email,
                                        u.mobile_number = @MobileNumber,
                                        u.azure_user_id = @AzureUserId,
                                        u.modified = @ModifiedOn
                                WHERE u.id=@Id";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdateEmailInUsersLogin(UserDBO user)
        {
            var isOpened = false;
            try
            {
                // <=> is MySQL's null-safe equality: a null OrganisationId matches rows whose
                // organisation_id is NULL, where "=" would match none.
                var query = @"UPDATE user_logins u
                                    SET u.email=@Email
                                WHERE u.user_id=@Id AND u.organisation_id <=> @OrganisationId";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdatePasswordUserLogin(int userId, string newPassword, int? organisationId = null)
        {
            var isOpened = false;
            try
            {
                // Plain text is hashed before storage, and a value that PasswordHelper already
                // reports as hashed is stored unchanged, so re-saving a stored hash does not hash
                // it twice. A blank or whitespace value skips both checks and is written as given.
                if (!string.IsNullOrWhiteSpace(newPassword) && !PasswordHelper.IsHashedPassword(newPassword))
                {
                    newPassword = PasswordHelper.HashPassword(newPassword);
                }

                // The organisation test uses <=>, so the default null organisationId updates the
                // login rows whose organisation_id is NULL.
                var query = @"UPDATE user_logins u
                                    SET u.password=@newPassword
                                WHERE u.user_id=@userId AND u.organisation_id <=> @organisationId";

                isOpened = OpenConnection();

                var parms = new
                {
                    userId = userId,
                    newPassword = newPassword,
                    organisationId = organisationId
                };

                return _conn.Execute(query, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdatePortalUserDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                // SetDisplayName must run before Execute, because the query reads @DisplayName
                // from the object rather than building the name in SQL.
                SetDisplayName(user);

                user.ModifiedOn = DateTime.UtcNow;

                var query = @"UPDATE users u
                                    SET u.first_name=@FirstName,
                                        u.last_name=@LastName,
                                        u.father_name=@FatherName,
                                        u.display_name=@DisplayName,
                                        u.mobile_number=@MobileNumber,
                                        u.country_id=@CountryId,
                                        u.email=@Email,
                                        u.modified=@ModifiedOn
                                WHERE u.id=@Id";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates only names, display name, mobile number and country; email and the other profile
        /// columns are left untouched.
        /// </summary>
        public int UpdateFieldStaffUserDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                SetDisplayName(user);

                user.AnonymousReporting = user.AnonymousReporting ?? false;

                var query = @"UPDATE users u
                                    SET u.first_name=@FirstName,
                                        u.last_name=@LastName,
                                        u.father_name=@FatherName,
                                        u.display_name = @DisplayName,
                                        u.mobile_number=@MobileNumber,
                                        u.country_id=@CountryId
                                WHERE u.id=@Id";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int UpdateUserLocationDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                user.AnonymousReporting = user.AnonymousReporting ?? false;

                // Writes only the three location columns; the rest of the user row is unchanged.
                var query = @"UPDATE users u
                                    SET u.latitude=@Latitude,
                                        u.longitude=@Longitude,
                                        u.location=@Location
                                WHERE u.id=@Id";

                isOpened = OpenConnection();

                return _conn.Execute(query, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the number of rows deleted, which is 0 when no user has that id.
        /// </summary>
        public int DeleteUserFromDB(int userId)
        {
            var isOpened = false;
            try
            {
                var query = "DELETE from users WHERE id = @userId";

                isOpened = OpenConnection();

                var parms = new
                {
                    userId = userId
                };

                return _conn.Execute(query, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int DeleteFromOrganisatiobFieldStaffByUserId(int userId)
        {
            var isOpened = false;
            try
            {
                // Removes the user's field-staff rows in every organisation, since there is no
                // organisation condition.
                var query = "DELETE From organisation_field_staff WHERE user_id = @userId";

                isOpened = OpenConnection();

                var parms = new
                {
                    userId = userId
                };

                return _conn.Execute(query, parms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

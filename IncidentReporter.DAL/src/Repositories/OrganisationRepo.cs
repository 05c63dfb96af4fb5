/*
 * Reads and updates organisation data in MySQL through Dapper. This covers division and site
 * lookups for a user, timezone and organisation lists, role ids, preferences, invoices and the
 * rows behind the admin dashboard. Each method builds a SQL string, opens the connection held by
 * BaseRepo, runs the query with an anonymous or model parameter object, and passes the flag from
 * OpenConnection to CloseConnection in a finally block. The dashboard listing builds its SQL in
 * stages: optional organisation, package and search filters, then an ORDER BY drawn from the fixed
 * map in ReturnDBColumnName, then an optional LIMIT. When paging, it reads the total row count
 * from a second result set.
 */
namespace IncidentReporter.DAL.Repositories
{
    #region USINGS

    using Dapper;
    using Models;
    using Models.DTOs.Admin;
    using MySql.Data.MySqlClient;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Text;

    #endregion

    public partial class OrganisationRepo : BaseRepo
    {
        #region PRIVATE FIELDS

        /// <summary>
        /// Reads the additional_settings column for one organisation. The caller must supply a
        /// parameter named OrgId.
        /// </summary>
        private const string AdditionalSettingQuery = @"
                                                    SELECT
                                                        additional_settings
                                                    FROM organisation_settings
                                                    WHERE organisation_id = @OrgId;";
        private const string CategoryIdColumn = "category_id";
        private const string SiteIdColumn = "site_id";
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Reuses a MySqlConnection the caller already has. BaseRepo stores it as the _conn that
        /// every query in this class runs on.
        /// </summary>
        public OrganisationRepo(MySqlConnection conn) : base(conn)
        { }
        /// <summary>
        /// Builds the repository from a connection string, which is passed to BaseRepo unchanged.
        /// </summary>
        public OrganisationRepo(string connectionString) : base(connectionString)
        { }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Returns the active divisions (status 1) of one organisation where the user holds role 3
        /// in division_field_staff. A null orgId is sent as SQL NULL, and "organisation_id = NULL"
        /// is never true, so the list comes back empty.
        /// </summary>
        public async Task<List<UserDivisionDBO>> GetDivisionsOfUserIdByOrgId(int userId, int? orgId)
        {
            // Starts as false so that the finally block passes false if anything throws before
            // OpenConnection returns.
            bool isOpened = false;
            try
            {
                // GROUP BY df.division_id gives one row per division even when the user has
                // several role-3 rows for it. The role_id column is still selected as Role.
                string query = @"SELECT
                                df.division_id AS DivisionId,
                                dv.division_name AS DivisionName,
                                df.role_id AS Role
                            FROM
                                division_field_staff AS df
                            JOIN organisation_divisions AS dv ON
                                dv.id = df.division_id
                            WHERE
                                df.user_id = @userId
                                AND dv.organisation_id = @orgId
                                AND df.role_id = 3
                                AND dv.status = 1
                            GROUP BY
                                df.division_id";
                var param = new
                {
                    userId,
                    orgId
                };
                // The connection is opened only after the query and parameters are ready, so
                // building them never leaves a connection to release.
                isOpened = this.OpenConnection();
                return(await _conn.QueryAsync<UserDivisionDBO>(query, param)).ToList();
            }
            finally
            {
                // This runs on success and on exception, so every exit path hands the open flag
                // back to BaseRepo.
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the incident locations linked to the user through incident_sites within one
        /// organisation. A location is returned only if both its status and is_active match
        /// RecordStatus.Active.
        /// </summary>
        public async Task<List<IncidentSitesDBO>> GetSiteIdsOfUserIdByOrgId(int userId, int? organisationId)
        {
            bool isOpened = false;
            try
            {
                // GROUP BY l.id collapses several incident_sites rows for the same location into
                // one result row. A null organisationId matches nothing, as in the division
                // lookup.
                string query = @"SELECT
                                    l.id as Id,
                                    l.location_name as LocationName
                                    FROM incident_locations as l
                                    join incident_sites as s on s.incident_location_id = l.id
                                    where s.user_id = @userId and l.organisation_id = @organisationId
	                                and l.status = @Status AND l.is_active = @Status
	                                group by l.id;";
                // The single Status value is bound to both l.status and l.is_active, so the two
                // columns must use the same encoding for "active".
                var param = new { userId, organisationId, Status = RecordStatus.Active };
                isOpened = this.OpenConnection();
                return (await _conn.QueryAsync<IncidentSitesDBO>(query, param)).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }
        /// <summary>
        /// Synchronous lookup of every timezone row, sorted by region name for display. The list is
        /// fully materialised before the connection is released.
        /// </summary>
        public List<TimezoneDBO> GetTimezones()
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id as Id, timezone_region as TimezoneRegion, timezone_code as TimezoneCode FROM timezones ORDER BY timezone_region";
                isOpened = this.OpenConnection();
                // buffered: true reads all rows into memory while the connection is still open,
                // which is required because the finally block releases it right after.
                return _conn.Query<TimezoneDBO>(query, buffered: true).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }
        /// <summary>
        /// Returns id and name pairs of organisations with status 1, sorted by name, for a
        /// selection list.
        /// </summary>
        public async Task<List<OrganisationSummaryDto>> GetOrganisationDropDownAsync()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
                    SELECT id AS Id,
                           organisation_name AS Name
                    FROM organisations
                    WHERE status = 1
                    ORDER BY organisation_name;";

                // ConfigureAwait(false) lets the rest of the method, including the finally block,
                // continue without returning to the caller's synchronisation context.
                var result = await _conn.QueryAsync<OrganisationSummaryDto>(query).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists visible organisations whose owner has a country, that either have no geo_fence or
        /// whose fence contains the filter's coordinates. Results can optionally be narrowed by the
        /// owner's country code and are sorted by name.
        /// </summary>
        public List<OrganisationDBO> GetAllOrgsData(bool? IsPublic, FilterOrganisation organisationFilter)
        {
            bool isOpened = false;
            try
            {
                // Builds a WKT point text with Latitude as the first coordinate and Longitude as
                // the second. Example: 51.5 and -0.12 give "POINT(51.5 -0.12)". ST_GeomFromText
                // parses it in the query.
                string point = String.Format("POINT({0} {1})", organisationFilter.Latitude, organisationFilter.Longitude);
                StringBuilder queryBuilder = new StringBuilder();
                // The INNER JOIN to users and the JOIN to countries drop organisations whose owner
                // or owner's country row is missing. The LEFT JOIN to organisation_preferences
                // keeps organisations without preferences, with UserPasswordRetentionDays null.
                queryBuilder.Append(@"SELECT org.id as Id, 
                                        org.organisation_uid as OrganisationUid, 
                                        org.organisation_name as OrganisationName,
                                        org.is_close_organisation as IsCloseOrganisation,
                                        org.status as Status,
                                        org.created_at as CreatedOn,
                                        org.modified_at as ModifiedOn,
                                        org.organisation_icon as OrganisationIcon,
                                        org.organisation_banner as OrganisationBanner,
                                        org.address as Address,
                                        org.visibility as Visibility,
                                        org.owner_id as OwnerId,
                                        org.can_resolve_incidents as CanResolveIncidents,
                                        org.is_incident_closed as IsIncidentClosed,
                                        u.mobile_number as MobileNumber,
                                        org.call_out as CallOut,
                                        org.calendar_config as CalendarConfigString,
                                        op.user_password_retention_days as UserPasswordRetentionDays,
                                        c.phone_code as CountryCode
                                        FROM organisations as org 
                                        INNER JOIN users as u ON org.owner_id = u.id
                                        JOIN countries as c ON c.id = u.country_id
                                        LEFT JOIN organisation_preferences as op ON op.org_id = org.id 
                                        WHERE org.visibility = true 
                                        AND u.country_id IS NOT NULL 
                                        AND (org.geo_fence IS NULL OR ST_CONTAINS(org.geo_fence, ST_GeomFromText(@point)))");
                // The country filter is added only when CountryCode is set. Otherwise every
                // country passes.
                if (organisationFilter.CountryCode != null)
                {
                    queryBuilder.Append(" and u.country_code like @CountryCode");
                }
                queryBuilder.Append(" order by org.organisation_name;");
                isOpened = this.OpenConnection();
                // The code is prefixed with "+" and suffixed with the LIKE wildcard. Example: "44"
                // becomes "+44%", which matches "+44" and any longer value that starts with it.
                // The parameter is built even when the clause was not appended.
                var parameters = new { point, CountryCode = "+" + organisationFilter.CountryCode + "%" };
                return _conn.Query<OrganisationDBO>(queryBuilder.ToString(), parameters, buffered: true).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Returns the mimeto_role_id for one user in one organisation, or null when no row exists.
        /// Query&lt;int?&gt; plus FirstOrDefault yields null on no rows. With several rows, there
        /// is no ORDER BY to decide which one comes first.
        /// </summary>
        public int? GetMimetoRoleIdByOrganisationId(int organisationId, int userId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT mimeto_role_id
                                        FROM user_mimeto_role
                                        WHERE org_id = @organisationId AND user_id = @userId;";
                var parameters = new { organisationId, userId };
                isOpened = this.OpenConnection();
                return _conn.Query<int?>(query, parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Same lookup as the single-role method, but returns every matching mimeto_role_id. The
        /// list is empty when the user has none in that organisation.
        /// </summary>
        public List<int> GetMultipleMimetoRoleIdsByOrganisationAndUserId(int organisationId, int userId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT mimeto_role_id
                         FROM user_mimeto_role
                         WHERE org_id = @organisationId AND user_id = @userId;";
                var parameters = new { organisationId, userId };
                isOpened = this.OpenConnection();
                return _conn.Query<int>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Counts organisations by running the full listing query, with its per-organisation
        /// subqueries, and counting the rows returned in memory. The LEFT JOINs to invoices and
        /// packages keep organisations with no invoice or package in the count.
        /// </summary>
        public int GetAllOrgsCount()
        {
            bool isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();
                query.Append(@"select 
                                    o.created_at as CreatedOn,
                                    o.organisation_uid as OrganisationID,
                                    o.organisation_name as OrganisationName,
                                    p.name as Package,
                                    o.email as CreatedByEmail,
                                    (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 2 and is_active=1) as NoOfPortalUsers,
                                    (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 1 and is_active=1) as NoOfAppUsers,
                                    (select count(*) from incidents where organisation_id = o.id) as NoOfIncidents,
                                    (select count(*) from organisation_divisions where organisation_id = o.id) as NoOfCategories ,
                                    (select max(created) from incidents  where organisation_id = o.id) as LastIncidentCreatedOn
                                    from organisations as o
                                    left join invoices as i on o.invoice_id = i.id
                                    left join packages as p on i.package_id = p.id");
                isOpened = this.OpenConnection();
                // The query has no placeholders, so an empty anonymous object is passed.
                var queryParams = new { };
                var response = _conn.QueryMultiple(query.ToString(), queryParams);
                // Only the first result set is read. Passing true buffers all rows so the count
                // can be taken after the reader is exhausted.
                var dashboardResults = response.Read<DashBoardDBO>(true).ToList();
                return dashboardResults.Count;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets enable_assigned_to for one organisation and stamps modified_at with the current UTC
        /// time. Returns the number of rows Execute reports, which is 0 when no organisation has
        /// that id.
        /// </summary>
        public int UpdateEnableAssignedTo(int orgId, bool EnableAssignedTo)
        {
            bool isOpened = false;
            try
            {
                // An OrganisationDBO is used as the parameter object. Only Id, EnableAssignedTo
                // and ModifiedOn are referenced by the statement.
                var parameters = new OrganisationDBO
                {
                    ModifiedOn = DateTime.UtcNow,
                    Id = orgId,
                    EnableAssignedTo = EnableAssignedTo
                };
                string query = @"UPDATE organisations o
                                    SET o.enable_assigned_to=@EnableAssignedTo,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";
                isOpened = this.OpenConnection();
                return _conn.Execute(query, parameters);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Loads one organisation with its dashboard counters, latest activity times, creator
        /// contact details, industry type and PTW preferences. Returns null from FirstOrDefault
        /// when the id does not exist.
        /// </summary>
        public DashBoardDBO GetOrgByIdForDashboard(int orgId)
        {
            bool isOpened = false;
            try
            {
                // NoOfIncidents counts only incidents with status 1 whose location is active
                // (status and is_active) and whose division has status 1. The IN subquery also
                // limits them to active locations of this organisation. The LEFT JOINs keep the
                // organisation row when the creator, industry type or PTW preference is missing.
                // CONCAT returns NULL when either phone part is NULL.
                StringBuilder query = new StringBuilder(@"SELECT o.id as Id, 
                                                           o.created_at as CreatedOn,
                                                           o.organisation_uid as OrganisationID,
                                                           o.organisation_name as OrganisationName,
                                                           o.short_code as OrganisationShortCode,
                                                           o.organisation_icon as OrganisationIcon,
                                                           o.organisation_banner as OrganisationBanner,
                                                           o.is_close_organisation as IsCloseOrganisation,
                                                           o.call_out as CallOut,
                                                           o.enable_payments as EnablePayments,
                                                           o.email as CreatedByEmail,
                                                           o.user_id as UserId,
                                                           o.owner_id as OwnerId,
                                                           (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 2 and is_active=1) as NoOfPortalUsers,
                                                           (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 1 and is_active=1) as NoOfAppUsers,
                                                           (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 3 and is_active=1) as NoOfFieldStaffUsers,
                                                           (Select count(*) from incidents i
                                                            left join incident_locations il on i.location_id = il.id
                                                            left join organisation_divisions od on i.division_id=od.id
                                                            where i.organisation_id = o.id and i.status = 1 and il.status=1 and il.is_active=@Status and
                                                            od.status=1  and i.location_id IN (Select l.id from incident_locations as l where organisation_id = o.id and status = @Status and is_active = @Status )) as NoOfIncidents,
                                                           (select count(*) from appointments as a where organisation_id = o.id) as NoOfAppointments,
                                                           (select count(*) from notifications as n where organisation_id = o.id AND n.status = 1) as NoOfNotifications,
                                                           (select count(*) from organisation_divisions as od where organisation_id = o.id and od.status = 1) as NoOfCategories,
                                                           (select count(*) from permit_to_work ptw where ptw.organisation_id = o.id) as NoOfPTWs,
                                                           (select max(created) from incidents  as i2 where organisation_id = o.id and i2.status = 1) as LastIncidentCreatedOn,
                                                           (select max(created) from appointments as a2 where organisation_id = o.id ) as LastAppointmentCreatedOn,
                                                           o.last_login_at as LastLoginAt,
                                                           u.display_name as CreatedByName,
                                                           concat(u.country_code, u.mobile_number) as PhoneNumber,
                                                           o.allow_sms as AllowSms,
                                                           o.industry_type_id as IndustryTypeId, 
                                                           di.industry_type as IndustryType,
                                                           op.ptw_preferences as PtwPreferencesJson
                                                           from organisations as o
                                                           left join users as u on o.user_id = u.id 
                                                           left join default_industry_types as di on o.industry_type_id = di.id
                                                           left join ptw_organisation_preference op on o.id = op.organisation_id
                                                           where o.id = @orgId");
                // Status supplies RecordStatus.Active to the active-location checks inside the
                // incident subquery.
                var queryParams = new { orgId, Status = RecordStatus.Active };
                isOpened = this.OpenConnection();
                return _conn.Query<DashBoardDBO>(query.ToString(), queryParams).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Returns every invoice row of the organisation, mapped to PackageDBO with its package id
        /// and start and end dates. The list is empty when there are none.
        /// </summary>
        public List<PackageDBO> getOrgPackages(int orgId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT
                                    i.id as InvoiceId,
                                    i.package_id as PackageId,
                                    i.start_date as StartDate,
                                    i.end_date as EndDate,
                                    i.comments as Comments   
                                    from invoices as i
                                   where i.organisation_id = @orgId";
                isOpened = this.OpenConnection();
                var queryParams = new { orgId };
                return _conn.Query<PackageDBO>(query, queryParams, buffered: true).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the preferences and page flags row for one organisation, or null when the
        /// organisation has no row.
        /// </summary>
        public async Task<OrganisationPreferences> GetOrganisationPreferences(int orgId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT 
                                    id AS Id, 
                                    preferences AS Preferences, 
                                    org_id AS OrgId,
                                    page_flags AS PageFlags
                                 FROM organisation_preferences 
                                 WHERE org_id = @orgId";
                var param = new { orgId };
                isOpened = this.OpenConnection();
                return (await _conn.QueryAsync<OrganisationPreferences>(query, param)).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        #endregion

        #region private Methods

        /// <summary>
        /// Unrestricted form of the dashboard listing. Passing null for the organisation id list
        /// means no organisation filter is applied.
        /// </summary>
        public List<DashBoardDBO> GetOrgsForDashboard(DashboardFilter dashboardFilter, out int recordCount)
        {
            return GetOrgsForDashboard(dashboardFilter, null, out recordCount);
        }

        /// <summary>
        /// Builds and runs the paged, filtered and sorted organisation list for the dashboard.
        /// recordCount is the total matching row count, and it is filled only when PageNumber or
        /// PageLimit is positive; otherwise it stays 0.
        /// </summary>
        public List<DashBoardDBO> GetOrgsForDashboard(DashboardFilter dashboardFilter, List<int> accessibleOrganisationIds, out int recordCount)
        {
            bool isOpened = false;
            // An out parameter must be assigned on every path, including the early return below.
            recordCount = 0;

            // A null list means "all organisations", but an empty list means "no access". The
            // empty case returns an empty result without touching the database.
            if (accessibleOrganisationIds != null && accessibleOrganisationIds.Count == 0)
            {
                return new List<DashBoardDBO>();
            }

            try
            {
                StringBuilder query = new StringBuilder();
                // SQL_CALC_FOUND_ROWS makes the trailing SELECT FOUND_ROWS() report the total
                // ignoring LIMIT. It is added whenever either paging value is positive, which is
                // the same test used to decide whether that count is read.
                if ((dashboardFilter.PageNumber > 0 || dashboardFilter.PageLimit > 0))
                {
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }


                // The select list repeats the per-organisation counters as correlated subqueries.
                // The only WHERE text here is lowercase, inside subqueries.
                query.Append(@"o.id as Id,
                                    o.created_at as CreatedOn,
                                    o.organisation_uid as OrganisationID,
                                    o.organisation_name as OrganisationName,
                                    o.organisation_icon as OrganisationIcon,
                                    o.is_close_organisation as IsCloseOrganisation,
                                    o.industry_type_id as IndustryTypeId,
                                    p.name as PackageName,
                                    o.email as CreatedByEmail,
                                    o.call_out as CallOut,
                                    i.start_date as StartDate,
                                    i.end_date as EndDate,
                                    o.enable_payments as EnablePayments,
                                    di.industry_type as IndustryType,
                                    (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 2 and is_active=1) as NoOfPortalUsers,
                                    (select count(user_id) from user_organisation where organisation_id = o.id and role_id = 1 and is_active=1) as NoOfAppUsers,
                                    (Select count(*) from incidents i
                                     left join incident_locations il on i.location_id = il.id
                                     left join organisation_divisions od on i.division_id=od.id
                                     where i.organisation_id = o.id and i.status = 1 and il.status=1 and il.is_active = @Status AND
                                     od.status=1  and i.location_id IN (Select l.id from incident_locations as l where organisation_id = o.id and status = @Status and is_active = @Status)) as NoOfIncidents,
                                    (select count(*) from notifications as n where organisation_id = o.id AND n.status = 1) as NoOfNotifications,
                                    (select count(*) from organisation_divisions where organisation_id = o.id and status = 1) as NoOfCategories,
                                    (select count(*) from permit_to_work ptw where ptw.organisation_id = o.id) as NoOfPTWs,
                                    (select max(created) from incidents  where organisation_id = o.id) as LastIncidentCreatedOn,
                                    o.last_login_at as LastLoginAt,
                                    u.display_name as CreatedByName,
                                    concat(u.country_code, u.mobile_number) as PhoneNumber
                                    from organisations as o
                                    left join users as u on o.user_id = u.id
                                    left join invoices as i on o.invoice_id = i.id
                                    left join packages as p on i.package_id = p.id
                                    left join default_industry_types as di on o.industry_type_id = di.id");

                // Contains(" WHERE ") is case-sensitive, so the lowercase "where" inside the
                // subqueries does not match. The first filter appended therefore opens the outer
                // WHERE, and later filters join with AND.
                if (accessibleOrganisationIds != null && accessibleOrganisationIds.Count > 0)
                {
                    // Dapper expands the list parameter into one value per element for IN.
                    query.Append(query.ToString().Contains(" WHERE ") ? " AND o.id IN @AccessibleOrganisationIds" : " WHERE o.id IN @AccessibleOrganisationIds");
                }

                // A null or empty PackageId list adds no package filter, so every package, and
                // organisations with no package, are kept.
                if (dashboardFilter.PackageId != null && dashboardFilter.PackageId.Count > 0)
                {
                    query.Append(query.ToString().Contains(" WHERE ") ? " AND p.id IN @PackageIds" : " WHERE p.id IN @PackageIds");
                }
                if (!string.IsNullOrWhiteSpace(dashboardFilter.SearchTerm))
                {
                    // The three LIKE tests are wrapped in parentheses so their ORs cannot loosen
                    // the filters joined before them with AND.
                    query.Append(query.ToString().Contains(" WHERE ") ? " AND " : " WHERE ");
                    var nameSearch = "o.organisation_name LIKE @SearchTerm";
                    var emailSearch = "OR o.email  LIKE @SearchTerm";
                    var creatorSearch = "OR u.display_name LIKE @SearchTerm";
                    var searchCondition = "( " + nameSearch + "  " + emailSearch + " " + creatorSearch + ")";
                    query.Append(searchCondition);
                }
                // The ORDER BY is built only when both lists are present and SortingOrder is
                // non-empty. Only expressions returned by ReturnDBColumnName reach the SQL text.
                if (dashboardFilter.SortingColumn != null && dashboardFilter.SortingOrder != null && dashboardFilter.SortingOrder.Count > 0)
                {
                    var column = string.Empty;
                    var order = string.Empty;
                    var sortingColumn = string.Empty;
                    var orderBy = string.Empty;
                    var hasOrderBy = false;
                    // The loop runs over SortingOrder and reads SortingColumn at the same index.
                    // SortingColumn must hold at least as many entries as SortingOrder. The first
                    // mapped entry opens ORDER BY and later ones are appended as further sort keys.
                    for (int i = 0; i < dashboardFilter.SortingOrder.Count; i++)
                    {
                        column = dashboardFilter.SortingColumn[i].ToString();
                        order = dashboardFilter.SortingOrder[i].ToString();
                        // Any direction other than "desc" (trimmed, case-insensitive) becomes ASC.
                        // Example: " DESC" becomes DESC, while "down" or an empty string becomes
                        // ASC.
                        order = string.Equals(order.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                        orderBy = ReturnDBColumnName(column);
                        // Unknown column names map to an empty string and are skipped. Example:
                        // columns [OrganisationName, Foo, CreatedOn] with orders [desc, x, asc]
                        // produce " order by o.organisation_name DESC , o.created_at ASC".
                        if (string.IsNullOrEmpty(orderBy))
                        {
                            continue;
                        }
                        orderBy = orderBy + " " + order;
                        if (!hasOrderBy)
                        {
                            query.Append(" order by " + orderBy);
                            hasOrderBy = true;
                        }
                        else
                        {
                            query.Append(" , " + orderBy);
                        }
                    }
                }

                // LIMIT is applied only when Pagination is true and a paging value is positive. If
                // Pagination is false, every row is returned even though SQL_CALC_FOUND_ROWS is
                // still used.
                if (dashboardFilter.Pagination.GetValueOrDefault())
                {
                    if ((dashboardFilter.PageNumber > 0 || dashboardFilter.PageLimit > 0))
                    {
                        // MySQL reads LIMIT a,b as offset a and count b, so PageNumber is the
                        // number of rows to skip. Example: PageNumber 20 and PageLimit 10 return
                        // rows 21 to 30.
                        query.Append(" LIMIT @PageNumber,@PageLimit");
                    }
                }
                // The count statement is always appended. It is read only in the paging branch
                // below.
                query.Append("; SELECT FOUND_ROWS();");
                isOpened = this.OpenConnection();
                var queryParams = new
                {
                    PageLimit = dashboardFilter.PageLimit,
                    PageNumber = dashboardFilter.PageNumber,
                    PackageIds = dashboardFilter.PackageId,
                    AccessibleOrganisationIds = accessibleOrganisationIds,
                    Status = RecordStatus.Active,
                    SearchTerm = "%" + dashboardFilter.SearchTerm + "%"
                };

                //Checking whether pagination is required or not
                if ((dashboardFilter.PageNumber > 0 || dashboardFilter.PageLimit > 0))
                {
                    // QueryMultiple returns the organisation rows first and the FOUND_ROWS value
                    // second, and they must be read in that order.
                    var response = _conn.QueryMultiple(query.ToString(), queryParams);
                    var dashboardResults = response.Read<DashBoardDBO>(true).ToList();
                    // Single expects exactly one count row, which FOUND_ROWS always returns.
                    recordCount = response.Read<int>(true).Single();//Getting Total Records
                    return dashboardResults;
                }
                else
                {
                    recordCount = 0;
                    // Query maps only the first result set, so the trailing FOUND_ROWS result is
                    // not read here.
                    return _conn.Query<DashBoardDBO>(query.ToString(), queryParams, buffered: true).ToList();
                }
            }
            finally
            {
                this.CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Maps a dashboard sort key to the SQL expression used in ORDER BY, or returns an empty
        /// string for an unknown key. The caller skips a key when it gets the empty string. The
        /// checks are independent ifs, so a name matches at most one of them. The counter keys
        /// return full correlated subqueries, so sorting works on the same kind of values the
        /// select list shows.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            var dbColumnName = string.Empty;
            if (sortColumn == "CreatedByName")
            {
                // The leading space has no effect because the value follows "order by " in the
                // caller.
                dbColumnName = " u.display_name";
            }
            if (sortColumn == "CreatedOn")
            {
                dbColumnName = "o.created_at";
            }

            if (sortColumn == "OrganisationID")
            {
                dbColumnName = "o.organisation_uid";
            }
            if (sortColumn == "OrganisationName")
            {
                dbColumnName = "o.organisation_name";
            }
            if (sortColumn == "Package")
            {
                dbColumnName = "p.name";
            }
            if (sortColumn == "CreatedByEmail")
            {
                dbColumnName = "o.email";
            }

            if (sortColumn == "NoOfPortalUsers")
            {
                dbColumnName = " (select count(user_id) from user_organisation where organisation_id = o.id and is_portal_user = 1 and is_active=1)";
            }
            if (sortColumn == "NoOfAppUsers")
            {
                dbColumnName = "(select count(user_id) from user_organisation where organisation_id = o.id and role_id = 1 and is_active=1)";
            }
            if (sortColumn == "NoOfNotifications")
            {
                dbColumnName = "(select count(*) from notifications as n where organisation_id = o.id AND n.status = 1)";
            }
            if (sortColumn == "NoOfIncidents")
            {
                // Unlike the select-list version, this uses literal 1 in place of the Status
                // parameter, so the sort expression needs no bound values.
                dbColumnName = @"(Select count(*) from incidents i
                            left join incident_locations il on i.location_id = il.id
                            left join organisation_divisions od on i.division_id=od.id
                            where i.organisation_id = o.id and i.status = 1 and il.status=1 and il.is_active=1 and
                            od.status=1  and i.location_id IN (Select l.id from incident_locations as l where organisation_id = o.id and status = 1 and is_active=1))";
            }
            if (sortColumn == "NoOfCategories")
            {
                dbColumnName = "(select count(*) from organisation_divisions where organisation_id = o.id and status = 1)";
            }
            if (sortColumn == "LastIncidentCreatedOn")
            {
                dbColumnName = "(select max(created) from incidents  where organisation_id = o.id)";
            }
            if (sortColumn == "LastLoginAt")
            {
                dbColumnName = "o.last_login_at";
            }
            if (sortColumn == "EnablePayments")
            {
                dbColumnName = "o.enable_payments";
            }
            return dbColumnName;
        }
        #endregion
    }
}

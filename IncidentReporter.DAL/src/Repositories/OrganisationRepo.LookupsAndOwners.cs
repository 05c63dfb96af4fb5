/*
 * Reads and updates organisation-level data with Dapper over the connection held by BaseRepo,
 * covering division incident counts, module and industry lookups, product-support defaults, time
 * zones, default companies, preferences, user types, role-based module permissions and
 * organisation owners. Nearly every method has the same shape: build SQL text and parameters, call
 * base.OpenConnection, run a query or command on _conn, and pass the returned flag to
 * base.CloseConnection in a finally block so the close step runs even when the query throws. The
 * methods share no state beyond _conn and do not call one another. Single-row lookups use
 * FirstOrDefault, so a missing row yields null or the type's default instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// Returns the division's name together with its count of incidents whose status is 1, or
        /// null when no division with this id and status 1 exists, because FirstOrDefault gets no
        /// row from the outer query.
        /// </summary>
        public IncidentStats GetIncidentStats(int divisionId)
        {
            // Starts false so that if OpenConnection throws, the finally block still passes a
            // defined value to CloseConnection.
            bool isOpened = false;
            try
            {

                // The count is a correlated subquery, so a division with no matching incidents
                // still yields one row with IncidentsRaised = 0 rather than no row.
                var query = @"SELECT od.division_name as DivisionName,
                                 (select count(id) from incidents where division_id = @divisionId and status = 1) as IncidentsRaised
                                 from organisation_divisions as od
                                 where od.id = @divisionId and od.status = 1";

                // The anonymous object's property name must match the @divisionId placeholder,
                // which is used twice in the SQL and bound once.
                var dynamicParameters = new DynamicParameters(new
                {
                    divisionId = divisionId
                });

                // Opening happens inside try, after the SQL is built, so the finally block covers
                // the query as well as the open.
                isOpened = base.OpenConnection();
                return _conn.Query<IncidentStats>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                // Receives whatever OpenConnection returned, so the closing logic can tell whether
                // this call was the one that opened the connection.
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads every row of incident_stats with no filter, so the result grows with the whole
        /// table and is empty only when the table is.
        /// </summary>
        public List<IncidentStatDBO> GetIncidentStatsData()
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id,
                                        organisation_id AS OrganisationId,
                                        division_id AS DivisionId,
                                        month AS Month,
                                        year AS Year
                                    FROM incident_stats;";
                isOpened = base.OpenConnection();
                return _conn.Query<IncidentStatDBO>(query)
                            .ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists all organisation modules ordered by name; null or true sorts ascending and false
        /// sorts descending.
        /// </summary>
        public List<Modules> GetOrganisationModules(bool? sortByAsc = null)
        {
            bool isOpened = false;

            try
            {
                // Only the literals ASC or DESC can reach the interpolated SQL, so the caller's
                // value never becomes SQL text: null gives ASC, true gives ASC, false gives DESC.
                string orderBy = (sortByAsc == null || sortByAsc == true) ? "ASC" : "DESC";

                // Interpolation is used solely for the sort direction; no caller-supplied string
                // is inserted.
                var query = $@"
                    SELECT 
                        id AS Id,
                        modules AS ModuleName,
                        is_mandatory AS IsMandatory,
                        is_visible AS IsVisible,
                        position AS Position
                    FROM organisation_modules
                    ORDER BY modules {orderBy}";

                isOpened = base.OpenConnection();
                // Dapper maps each column to the Modules property named by its alias.
                return _conn.Query<Modules>(query).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Async variant that returns only modules flagged as mandatory; Position is not selected,
        /// so it keeps its default value on these objects.
        /// </summary>
        public async Task<List<Modules>> GetOrganisationMandatoryModules()
        {
            bool isOpened = false;
            try
            {
                var query = "SELECT id as Id, modules as ModuleName, is_mandatory as IsMandatory, is_visible as IsVisible FROM organisation_modules WHERE is_mandatory = 1";

                isOpened = base.OpenConnection();
                // The awaited sequence is materialised with ToList inside try, so all rows are
                // read before the finally block runs.
                return (await _conn.QueryAsync<Modules>(query)).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the full industry type lookup list from default_industry_types, unfiltered and
        /// in no guaranteed order.
        /// </summary>
        public List<IndustryTypeDBO> GetIndustryTypes()
        {
            bool isOpened = false;
            try
            {
                var query = "SELECT id as Id, industry_type as IndustryType FROM default_industry_types";

                isOpened = base.OpenConnection();
                return _conn.Query<IndustryTypeDBO>(query).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
            /// <summary>
            /// Detaches the given user as owner from every organisation whose owner_id equals
            /// userId and returns the number of rows changed, which can be zero or more than one.
            /// </summary>
            public int DeleteOrganisationOwner(int userId)
        {
            bool isOpened = false;
            try
            {
                // Clears user_id, owner_id and email together and stamps modified_at, leaving the
                // organisation row in place.
                var query = @"UPDATE organisations 
                                    SET user_id = NULL,
                                        owner_id = NULL,
                                        email = NULL,
                                        modified_at = @modifiedAt
                                    WHERE owner_id=@userId";
                isOpened = base.OpenConnection();
                
                // The timestamp is taken in UTC on the application side at call time.
                return _conn.Execute(query, new { UserId = userId,ModifiedAt=DateTime.UtcNow});
           }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns only id and name for every package, for lightweight pick lists.
        /// </summary>
        public List<PackageDTO> GetPackagesIdAndName()
        {
            bool isOpened = false;
            try
            {
                var query = @"SELECT p.id AS Id,
                                 p.name as Name
                                FROM packages AS p";

                isOpened = base.OpenConnection();

                return _conn.Query<PackageDTO>(query).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets the banner of one organisation from the passed object and returns the affected row
        /// count, 0 when no organisation has that Id.
        /// </summary>
        public int UpdateOrganisationBanner(OrganisationDBO organisation)
        {
            bool isOpened = false;
            try
            {
                // Writes the current UTC time onto the caller's object before the update, so the
                // caller sees the same ModifiedOn value that is stored.
                organisation.ModifiedOn = DateTime.UtcNow;
                // Only the banner and modified_at columns change; Dapper binds OrganisationBanner,
                // ModifiedOn and Id from the object's properties.
                string query = @"UPDATE organisations uo
                                    SET uo.organisation_banner=@OrganisationBanner,
                                        uo.modified_at=@ModifiedOn
                                WHERE uo.id=@Id";
                                
                isOpened = base.OpenConnection();
                return _conn.Execute(query, organisation);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }

        }
        /// <summary>
        /// Resolves the names for a fixed organisation, division and location triple and returns
        /// null unless all three exist and the division and location both belong to that
        /// organisation.
        /// </summary>
        public ProductSupportDBO GetProductSupportOrgDetails(int productSupportOrgId, int productSupportDefaultDivisionId, int productSupportDefaultSiteId)
        {
            bool isOpened = false;

            try
            {
                // Both joins are inner joins keyed on organisation_id, so a division id or site id
                // from another organisation filters the row out.
                var query = @"SELECT o.id as OrganisationId,
                                o.organisation_name as OrganisationName,
                                od.id as DivisionId,
                                od.division_name as DivisionName,
                                il.id as LocationId,
                                il.location_name as LocationName
                                FROM organisations o
                                JOIN organisation_divisions od on od.organisation_id = o.id
                                JOIN incident_locations il on il.organisation_id = o.id
                                WHERE o.id = @productSupportOrgId AND od.id = @productSupportDefaultDivisionId AND il.id = @productSupportDefaultSiteId";

                var dynamicParameters = new DynamicParameters(new
                {
                    productSupportOrgId = productSupportOrgId,
                    productSupportDefaultDivisionId = productSupportDefaultDivisionId,
                    productSupportDefaultSiteId = productSupportDefaultSiteId

                });

                isOpened = base.OpenConnection();

                // With all three ids fixed there is at most one matching combination, so
                // FirstOrDefault yields that row or null.
                return _conn.Query<ProductSupportDBO>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the checklist questions attached to the given division, or an empty list when it
        /// has none.
        /// </summary>
        public List<CheckListDBO> GetProductSupportCheckListDetails(int productSupportDefaultDivisionId)
        {
            bool isOpened = false;

            try
            {
                var query = @"SELECT c.id as Id,
                        c.question as Question
                        FROM checklists c
                        WHERE c.division_id = @productSupportDefaultDivisionId;";
                var dynamicParameters = new DynamicParameters(new
                {
                    productSupportDefaultDivisionId = productSupportDefaultDivisionId,

                });

                isOpened = base.OpenConnection();

                return _conn.Query<CheckListDBO>(query.ToString(), dynamicParameters).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Looks up the time zone region of an organisation the given user is actively linked to; a
        /// null userId compares as unknown in SQL and so returns null.
        /// </summary>
        public string GetUserTimeZoneByOrgId(int? userId)
        {
            bool isOpened = false;
            try
            {
                // Goes from user to user_organisation to organisation to timezones and keeps only
                // active memberships; a user with several active organisations yields several
                // rows.
                var query = @"SELECT t.timezone_region
                                        from users as u
                                        join user_organisation uo on u.id = uo.user_id
                                        join organisations o on uo.organisation_id = o.id
                                        join timezones as t on o.timezone_id = t.id
                                        where u.id = @userId and uo.is_active=1";

                var dynamicParameters = new DynamicParameters(new
                {
                    userId = userId,

                });

                isOpened = base.OpenConnection();

                // There is no ORDER BY, so with several active memberships the region returned is
                // whichever row the database yields first.
                return _conn.Query<string>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
       /// <summary>
       /// Returns the timezone_code, not the region, for one organisation, or null when the
       /// organisation or its time zone row is missing.
       /// </summary>
       public string GetTimeZoneByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                // The builder holds fixed SQL and is only converted back with ToString before the
                // query.
                var query = new StringBuilder(@"SELECT t.timezone_code
                                                          from organisations as o
                                                          join timezones as t on o.timezone_id = t.id
                                                          where o.id = @orgId;");
                var dynamicParameters = new DynamicParameters(new
                {
                    orgId = orgId,

                });

                isOpened = base.OpenConnection();

                return _conn.Query<string>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the given short code if some organisation other than orgId already uses it,
        /// otherwise null; a non-null result therefore means the code is taken elsewhere.
        /// </summary>
        public string GetOrganisationShortCodeIds(string OrganisationShortCode, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Excluding o.id = @orgId lets an organisation keep its own existing code without
                // matching itself.
                var query = @"SELECT o.short_code
                                        from organisations as o
                                where o.id != @orgId AND o.short_code = @OrganisationShortCode";

                var dynamicParameters = new DynamicParameters(new
                {
                    OrganisationShortCode = OrganisationShortCode,
                    orgId = orgId
                });

                isOpened = base.OpenConnection();

                return _conn.Query<string>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds the id of an active company in the organisation whose name matches
        /// DefaultCompanyName, ignoring case and surrounding spaces; null when none matches.
        /// </summary>
        public int? GetCompanyNameIdByOrgId(string DefaultCompanyName, int orgId)
        {
            bool isOpened = false;

            try
            {
                // Trimming and lowering both sides makes " Acme Ltd " match "acme ltd"; status and
                // is_active are both compared with the same Active value.
                string query = @"
                    SELECT pc.id
                    FROM ptw_companies as pc
                    WHERE pc.organisation_id = @orgId AND
                        pc.status = @Status AND
                        pc.is_active = @Status AND
                        LOWER(TRIM(pc.company_name)) = LOWER(TRIM(@DefaultCompanyName))";

                isOpened = base.OpenConnection();
                // Querying int? lets FirstOrDefault return null on no match instead of 0, which
                // could be confused with a real id.
                return _conn.Query<int?>(query, new
                {
                    DefaultCompanyName,
                    orgId,
                    Status = RecordStatus.Active
                }).FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of all organisations whose status equals the Active value.
        /// </summary>
        public List<int> GetAllActiveOrganisations()
        {
            bool isOpened = false;
            try
            {
                var query = @"SELECT 
                                        o.id
                                    FROM organisations o
                                    WHERE o.status = @Status";

                isOpened = base.OpenConnection();
                // The enum is cast to int explicitly here, so the parameter is sent as its numeric
                // value.
                return _conn.Query<int>(query, new
                {
                    Status = (int)RecordStatus.Active
                }).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds a map from each active organisation's id to its default_company_id, read through
        /// dynamic rows.
        /// </summary>
        public Dictionary<int, int> GetDictionayOfOrganisationIdAndDefaultCompanyId()
        {
            bool isOpened = false;
            try
            {
                var query = @"SELECT 
                                        id,
                                        default_company_id
                                    FROM organisations
                                    WHERE status = @Status";

                isOpened = base.OpenConnection();
                // ToDictionary throws if the same id appears twice; each dynamic column is cast to
                // int to give the typed key and value.
                return _conn.Query(query, new
                {
                    Status = (int)RecordStatus.Active
                }).ToDictionary(row => (int)row.id, row => (int)row.default_company_id);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets the portal user creation flag for one organisation, stamps modified_at in UTC, and
        /// returns the affected row count.
        /// </summary>
        public int UpdateOrganisationAllowPortalUserCreation(int orgId, bool allowPortalUserCreation)
        {
            bool isOpened = false;
            try
            {
                // The statement uses MySQL's multi-table-style alias syntax on a single table.
                var query = @"UPDATE organisations o
                                SET o.allow_portal_user_creation = @AllowPortalUserCreation,
                                o.modified_at = @modifiedOn
                                WHERE o.id = @orgId;";

                // Property names in this anonymous object are matched against the @ placeholders
                // in the statement.
                var parameters = new
                {
                    orgId,
                    allowPortalUserCreation,
                    modifiedOn = DateTime.UtcNow
                };
                isOpened = base.OpenConnection();
               return _conn.Execute(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns id, name and short code of the organisation's default company, or null when the
        /// organisation has none or that company is not both active in status and is_active.
        /// </summary>
        public DefaultCompanyDBO GetOrganisationDefaultCompanyDetails(int orgId)
        {
            bool isOpened = false;
            try
            {
                // The inner join on default_company_id drops organisations whose default company
                // row is missing.
                string query = @"SELECT 
                                pc.Id AS CompanyId,
                                pc.company_name AS CompanyName,
                                pc.short_code AS CompanyShortCode
                                FROM 
                                    organisations o
                                JOIN 
                                    ptw_companies pc ON o.default_company_id = pc.Id
                                WHERE 
                                    o.Id = @orgId AND 
                                    pc.status = @Status AND 
                                    pc.is_active = @Status;";

                var dynamicParameters = new DynamicParameters(new
                {
                    orgId = orgId,
                    Status = RecordStatus.Active
                });

                isOpened = base.OpenConnection();

                // One organisation has one default company, so FirstOrDefault returns that row or
                // null.
                return _conn.Query<DefaultCompanyDBO>(query.ToString(), dynamicParameters)
                    .FirstOrDefault();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the preferences and page flags for every organisation in one unfiltered query.
        /// </summary>
        public List<OrganisationPreferences> GetAllOrganisationPreferences()
        {
            bool isOpened = false;
            try
            {
                var query = @"SELECT org_id AS OrgId,
                                 preferences AS Preferences,
                                 page_flags AS PageFlags
                                 FROM organisation_preferences";

                isOpened = base.OpenConnection();
                return _conn.Query<OrganisationPreferences>(query).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets default_company_id on one organisation and returns the affected row count.
        /// </summary>
        public int UpdateOrganisationCompanyId(OrganisationDBO organisation)
        {
            bool isOpened = false;

            try
            {
                // This assigns ModifiedOn on the caller's object before the update runs.
                organisation.ModifiedOn = DateTime.UtcNow;

               var query = new StringBuilder();

                // Only default_company_id is written; the parameters below carry just
                // DefaultCompanyId and Id.
                query.Append(@"UPDATE organisations
                               SET default_company_id = @DefaultCompanyId
                               WHERE id = @Id");

                var dynamicParameters = new DynamicParameters(new
                {
                    DefaultCompanyId = organisation.DefaultCompanyId,
                    Id = organisation.Id

                });
                isOpened = base.OpenConnection();
                return _conn.Execute(query.ToString(), dynamicParameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reclassifies each listed user within their organisation and returns the total rows
        /// updated across all entries.
        /// </summary>
        public int UpdateUserTypeInUserOrganisation(List<PtwUserJobDesignationDBO> allUserJobs)
        {
            int resultCount = 0;
            bool isOpened = false;

            try
            {
                var query = @"UPDATE user_organisation
                                 SET user_type = @UserType
                                 WHERE user_id = @UserId AND organisation_id = @OrganisationId";

                // One UPDATE is executed per list entry; an empty list executes nothing and
                // returns 0.
                foreach (var userJobDesignation in allUserJobs)
                {
                    // Job designation 1 or 2 maps to "Contractor" and any other value to
                    // "Employee"; for example 3 gives "Employee".
                    var dynamicParameters = new DynamicParameters(new
                    {
                        UserType = (userJobDesignation.JobDesignationId == 1 || userJobDesignation.JobDesignationId == 2 ? "Contractor" : "Employee"),
                        UserId = userJobDesignation.UserId,
                        OrganisationId = userJobDesignation.OrganisationId
                    });
                    // Counts are summed, so an entry matching no user_organisation row adds 0.
                    resultCount += _conn.Execute(query,dynamicParameters);
                }

                return resultCount;
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
       /// <summary>
       /// Sets one user's type to the enum name of UserType.Employee within one organisation and
       /// returns the affected row count.
       /// </summary>
       public int UpdateUserTypeAsEmployeeInUserOrganisation(int orgId, int userId)
        {
            bool isOpened = false;

            try
            {
               var query = @"UPDATE user_organisation
                                 SET user_type = @UserType
                                 WHERE user_id = @UserId AND organisation_id = @OrganisationId";
                // The stored text comes from UserType.Employee.ToString(), which is the enum
                // member name.
                var parameters = new
                {
                    UserType = UserType.Employee.ToString(),
                    UserId = userId,
                    OrganisationId = orgId
                };

                return _conn.Execute(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns, per module, the combined read, create and update privileges across all the
        /// given roles in the organisation.
        /// </summary>
        public async Task<List<ModulePermissionDTO>> GetModulePermissionsByRoleIdsAsync(int orgId, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                // MAX per module merges roles: if one role has read 0 and another read 1, the
                // result has Read 1. The aliases are backtick-quoted because Read, Create and
                // Update are MySQL keywords.
                string query = $@"
                               SELECT 
                               am.id AS MimetoModuleId,
                               am.name AS MimetoModuleName,
                               MAX(amp.read) AS `Read`,
                               MAX(amp.create) AS `Create`,
                               MAX(amp.update) AS `Update`
                          FROM 
                              organisation_mimeto_role oar
                          INNER JOIN 
                              mimeto_module_privileges amp ON oar.mimeto_role_id = amp.mimeto_role_id
                          INNER JOIN 
                              mimeto_modules am ON amp.mimeto_module_id = am.id
                          WHERE 
                              oar.organisation_id = @OrgId 
                              and oar.mimeto_role_id in @RoleIds
                          GROUP BY 
                              am.id, am.name
                          ORDER BY 
                              am.id;";

                var parameters = new
                {
                    OrgId = orgId,
                    RoleIds = roleIds
                };

                isOpened = base.OpenConnection();

                // Dapper expands the RoleIds list into the IN clause; rows come back one per
                // module, ordered by module id.
                return (await _conn.QueryAsync<ModulePermissionDTO>(query, parameters)).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Adds orgOwner as an owner of the organisation and records userId as the creator; it
        /// returns nothing.
        /// </summary>
        public void InsertOrgOwners(int orgOwner, int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
               // created_on is set by the database's UTC_TIMESTAMP, not by the application clock.
               string query = @"INSERT INTO organisation_owners (organisation_id, user_id, created_on, created_by)
                 VALUES (@OrgId, @OrgOwner, UTC_TIMESTAMP(), @UserId);";

                isOpened = base.OpenConnection();

                // Note the mapping: OrgOwner fills the user_id column, while UserId fills
                // created_by.
                var parameters = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    OrgOwner = orgOwner
                };
                _conn.Execute(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns contact details of the users who own any of the given organisations.
        /// </summary>
        public List<UserDBO> GetOwnerDetailsForOrganisations(List<int> orgIds)
        {
            // An empty or null id list returns an empty list without opening a connection.
            if (orgIds == null || orgIds.Count == 0)
                return new List<UserDBO>();

            bool isOpened = false;
            try
            {
                isOpened = base.OpenConnection();

               // GROUP BY u.id collapses a user who owns several of the organisations into a
               // single row.
               var query = @"
                                SELECT 
                                    u.id, 
                                    u.display_name AS DisplayName, 
                                    u.whatsapp_number AS WhatsAppNumber, 
                                    u.mobile_number AS MobileNumber, 
                                    u.country_code AS CountryCode
                                FROM organisation_owners o
                                JOIN users u ON o.user_id = u.id
                                WHERE o.organisation_id IN @orgIds
                                GROUP BY u.id";

                var parameters = new
                {
                    orgIds
                };
                return _conn.Query<UserDBO>(query, parameters).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the active owners of an organisation with a display name suitable for showing.
        /// </summary>
        public async Task<List<OrganisationOwnerDto>> GetOrganisationOwnersAsync(int organisationId)
        {
            bool isOpened = false;

            try
            {
                // When display_name trims to empty, the name is built from the trimmed first and
                // last names, so " Ann" and "Lee " give "Ann Lee"; both the user and the owner
                // link must be active.
                var query = @"SELECT
                            u.id AS Id, 
                            IF(CHAR_LENGTH(TRIM(u.display_name)) > 0, u.display_name, CONCAT(TRIM(u.first_name), ' ', TRIM(u.last_name))) AS DisplayName
                            FROM organisation_owners oo
                            INNER JOIN users u ON oo.user_id = u.id
                            WHERE oo.organisation_id = @OrgId 
                            AND u.status = @Status 
                            AND oo.status = @Status;";
                var parameters = new
                {
                    OrgId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Results are materialised with ToList inside try, before the finally block runs.
                return (await _conn.QueryAsync<OrganisationOwnerDto>(query, parameters)).ToList();
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets the organisation's owner_id to the new primary owner; modified_at is not changed.
        /// </summary>
        public void UpdatePrimaryOwner(int orgId, int newPrimaryOwnerId)
        {
            bool isOpened = false;
            try
            {
                // This affects only organisations.owner_id and does not add or alter rows in
                // organisation_owners.
                var query = @"UPDATE organisations 
                                 SET owner_id = @PrimaryOwnerId 
                                 WHERE id = @OrgId;";

                var parameters = new DynamicParameters(new
                {
                    PrimaryOwnerId = newPrimaryOwnerId,
                    OrgId = orgId
                });

                isOpened = base.OpenConnection();
                _conn.Execute(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's owner_id, or null both when the organisation does not exist
        /// and when owner_id is NULL.
        /// </summary>
        public int? GetPrimaryOwnerId(int orgId)
        {
            bool isOpened = false;

            try
            {
                var query = @"SELECT owner_id 
                                FROM organisations 
                                WHERE id = @OrgId;";

                var parameters = new
                {
                    OrgId = orgId
                };

                isOpened = base.OpenConnection();

                // Querying int? keeps a NULL owner_id as null instead of converting it to 0.
                return _conn.QueryFirstOrDefault<int?>(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks the listed owners of one organisation as inactive rather than deleting their rows.
        /// </summary>
        public void RemoveOrgOwners(List<int> ownerIds, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Setting status is a soft removal, so GetOrganisationOwnersAsync, which requires
                // an active status, no longer returns these owners.
                var query = @"UPDATE organisation_owners 
                                 SET status = @Status
                                 WHERE organisation_id = @OrgId 
                                 AND user_id IN @OwnerIds;";

                // Dapper expands OwnerIds into the IN list; ids with no owner row in this
                // organisation are simply not matched.
                var parameters = new
                {
                    OrgId = orgId,
                    OwnerIds = ownerIds,
                    Status = RecordStatus.Inactive
                };

                isOpened = base.OpenConnection();
                _conn.Execute(query, parameters);
            }
            finally
            {
                base.CloseConnection(isOpened);
            }
        }
    }
}

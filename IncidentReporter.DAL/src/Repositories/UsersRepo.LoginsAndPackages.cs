/*
 * Reads and writes user memberships, logins, countries, invoices and packages through Dapper
 * queries on the `_conn` connection. Every public method uses the same pattern: a flag starts at
 * false, OpenConnection runs before the query, and CloseConnection gets that flag in a finally
 * block, so the closing step runs whether the query returns or throws. Each return expression
 * reads its result (FirstOrDefault, ToList, a scalar or an affected-row count) before the finally
 * block runs. Several lookups compare the current UTC date with invoice start and end dates,
 * including both ends, and ReturnDBColumnName maps sort names to a fixed set of column
 * expressions.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Convert.ToInt32 turns a null scalar into 0. The value returned is the id generated for
        /// the inserted row.
        /// </summary>
        public int InsertOrgFieldStaff(OrganisationFieldStaffDBO newRecord)
        {
            // The flag starts at false so that, if OpenConnection throws before it is assigned,
            // CloseConnection in the finally block still gets a defined value.
            bool connClosedAfterMethodCall = false;
            try
            {
                string insertQry = @"INSERT INTO organisation_field_staff(user_id,organisation_id)
                                        VALUES(@UserId,@OrganisationId);
                                        SELECT LAST_INSERT_ID();";
                connClosedAfterMethodCall = OpenConnection();
                // Both statements run as one command on the same connection, and MySQL's
                // LAST_INSERT_ID is scoped to that connection, so it reports this INSERT's id. An
                // id above int.MaxValue would make Convert.ToInt32 throw OverflowException.
                return Convert.ToInt32(_conn.ExecuteScalar(insertQry, newRecord));
            }
            finally
            {
                // Runs whether the query succeeded or threw, and passes back what OpenConnection
                // returned; every method below pairs the two calls the same way.
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Removes the user's membership row for one organisation and returns the number of rows
        /// affected, which is 0 when no row has that user and organisation pair.
        /// </summary>
        public int DeleteOrgFieldStaff(int userId,int orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string removeQry = @"DELETE FROM organisation_field_staff
                                    WHERE user_id = @userId AND organisation_id = @orgId";
                connClosedAfterMethodCall = OpenConnection();
                // Dapper binds parameters by property name, so the anonymous object's property
                // names must match the @userId and @orgId placeholders.
                var parameters = new { userId = userId, orgId = orgId };
                return _conn.Execute(removeQry, parameters);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Deletes only the user's incident_sites rows whose location belongs to the given
        /// organisation. The subquery leaves sites under other organisations' locations in place.
        /// Returns the affected row count.
        /// </summary>
        public int DeleteUserLocations(int userId, int orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string removeQry = @"DELETE FROM incident_sites
                                    WHERE user_id=@userId and incident_location_id IN (select id from incident_locations where organisation_id=@orgId)";
                connClosedAfterMethodCall = OpenConnection();
                var parameters = new { userId = userId, orgId = orgId };
                return _conn.Execute(removeQry, parameters);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Division rows are tied to the organisation through organisation_divisions, so only the
        /// user's rows in that organisation's divisions are removed. A roleId of 0 means any role:
        /// with the default, no role clause is added. Example: userId 4, orgId 9 and roleId 3
        /// delete only role_id 3 rows for user 4 in divisions of organisation 9.
        /// </summary>
        public int DeleteDivisionFieldStaff(int userId, int orgId, int roleId=0)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string removeQry = @"DELETE FROM division_field_staff
                                    WHERE user_id=@userId and division_id IN (select id from organisation_divisions where organisation_id=@orgId)";
                if(roleId != 0)
                {
                    // The clause is appended after the IN subquery, so it joins the outer WHERE
                    // with AND and narrows the delete.
                    removeQry += " and role_id=@roleId ";
                }
                connClosedAfterMethodCall = OpenConnection();
                // roleId is always in the parameter object. When the role clause was not appended,
                // the SQL has no @roleId placeholder and the value has no effect.
                var parameters = new { userId = userId, orgId = orgId ,roleId=roleId};
                return _conn.Execute(removeQry, parameters);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Unlike DeleteDivisionFieldStaff, there is no organisation or role filter: every
        /// division_field_staff row for the user is removed, across all organisations.
        /// </summary>
        public int DeleteUserAllDivisionFieldStaff(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string removeQry = @"DELETE FROM division_field_staff
                                    WHERE user_id=@userId";
                connClosedAfterMethodCall = OpenConnection();
                var parameters = new { userId = userId};
                return _conn.Execute(removeQry, parameters);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Looks up a login by email. With no match the result is null. If several rows share the
        /// email, the query has no ORDER BY, so the database decides which row comes first.
        /// </summary>
        public UserLoginDBO GetUserLogin(string email)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT u.id as Id, u.email as Email,
                                 u.user_id as UserId
                                 from user_logins as u
                                 WHERE email=@email";
                var parameters = new { email = email };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<UserLoginDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Overwrites ModifiedOn on the caller's object before the update, so the caller sees the
        /// new UTC timestamp even if the statement then fails or matches no row. Dapper binds Role,
        /// IsPortalUser, UserLoginId, ModifiedOn, UserId and OrganisationId from the object's
        /// properties by name. The return value is the affected row count.
        /// </summary>
        public int UpdateIsPortalStatus(UserOrganisationDBO user)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                user.ModifiedOn = DateTime.UtcNow;
                string userQry = @"UPDATE user_organisation uo
                                        SET uo.role_id=@Role,
                                            uo.is_portal_user=@IsPortalUser,
                                            uo.user_login_id=@UserLoginId,
                                            uo.modified_at=@ModifiedOn
                                        WHERE uo.user_id=@UserId AND uo.organisation_id=@OrganisationId";
                
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Execute(userQry, user);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        public UserDBO GetUserLoginDetailsByEmail(string email)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                // user_id is aliased to Id, so the returned Id is the user's id, not the
                // user_logins row id that GetUserLogin puts in Id. Only Id and Password are
                // filled, and the result is null for an unknown email.
                string userQry = @"SELECT u.user_id as Id,
                                 u.password as Password
                                 from user_logins as u
                                 WHERE u.email=@email";
                var parameters = new { email = email };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<UserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Reads from dashboard_users, a different table from user_logins, so an email found here
        /// may be absent from GetUserLoginDetailsByEmail, or the other way round. Returns null when
        /// no row matches.
        /// </summary>
        public DashBoardUserDBO GetDashboardUserLoginDetailsByEmail(string email)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT user_id AS UserId, 
                                password AS Password,
                                email AS Email,
                                name AS Name 
                                FROM dashboard_users
                                WHERE email = @email;";
                var parameters = new { email = email };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<DashBoardUserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Selects the same columns as the email lookup above but filters on user_id, and returns
        /// null when no row matches.
        /// </summary>
        public DashBoardUserDBO GetDashboardUserLoginDetailsByUserId(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT user_id AS UserId, 
                                password AS Password,
                                email AS Email,
                                name AS Name 
                                FROM dashboard_users
                                WHERE user_id = @userId;";
                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<DashBoardUserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Returns a UserDBO with only Id set when the user has at least one active
        /// user_organisation row whose role_id equals 2, and null otherwise, so callers can treat a
        /// non-null result as a yes.
        /// </summary>
        public UserDBO GetUserRolesInfo(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT u.user_id as Id
                                 from user_organisation as u
                                 WHERE u.user_id=@userId
                                 AND u.role_id=2 AND u.is_active=1";
                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<UserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Also filters on role, so rows for the same user and organisation under a different role
        /// keep their verification status. Like UpdateIsPortalStatus, it stamps ModifiedOn on the
        /// caller's object first and returns the affected row count.
        /// </summary>
        public int UpdateVerificationStatus(UserOrganisationDBO user)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                user.ModifiedOn = DateTime.UtcNow;
                string userQry = @"UPDATE user_organisation uo
                                        SET uo.verification_status=@VerificationStatus,                                            
                                            uo.modified_at=@ModifiedOn
                                        WHERE uo.user_id=@UserId AND uo.organisation_id=@OrganisationId AND uo.role_id=@Role";
                
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Execute(userQry, user);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Returns all countries sorted by name, or an empty list when the table has no rows.
        /// </summary>
        public List<CountryDBO> GetCountries()
        {
            bool connClosedAfterMethodCall = false;
            try
            {

                string userQry = @"SELECT c.id as Id,
                                        c.country_name as CountryName,
                                        c.country_code as CountryCode,
                                        c.phone_code as PhoneCode
                                        from countries as c order by c.country_name asc";
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<CountryDBO>(userQry).ToList();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Matches on phone_code, not country_code, so the argument must be a dialling code. When
        /// no row matches, ExecuteScalar&lt;int&gt; yields 0, which the caller receives as the id.
        /// When several rows share the code, the first row's id is returned.
        /// </summary>
        public int GetCountryIdByCountryCode(String countryCode)
        {
            bool connClosedAfterMethodCall = false;
            try
            {

                string userQry = @"SELECT c.id 
                                        from countries as c 
                                WHERE c.phone_code=@countryCode";
                var parameters = new { countryCode= countryCode };
                connClosedAfterMethodCall = OpenConnection();
                return Convert.ToInt32(_conn.ExecuteScalar<int>(userQry, parameters));
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Reverse of the lookup above: returns the phone_code for a country id, or null when no
        /// country has that id.
        /// </summary>
        public string GetCountryCodeByCountryId(int countryId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {

                string userQry = @"SELECT c.phone_code 
                                        from countries as c 
                                WHERE c.id=@countryId";
                var parameters = new { countryId = countryId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar<string>(userQry, parameters);
                   
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// The lookup is case-sensitive in a fixed map, so the result is always one of the listed
        /// column expressions. Example: "Email" gives "u.email", while "email" or any unknown name
        /// falls back to "u.display_name". A null sortColumn makes ContainsKey throw
        /// ArgumentNullException. The prefixed values depend on the consuming query using the same
        /// table aliases, such as u, uo and od.
        /// </summary>
        private String ReturnDBColumnName(String sortColumn)
        {

            // MimetoRoles and Department carry no table prefix, so they must match aliases in the
            // SELECT of whatever query uses this sort.
            Dictionary<string, string> allowedSortCoulmns = new Dictionary<string, string> {
                { "DisplayName", "u.display_name" },
                { "FirstName", "u.first_name"},
                { "LastName", "u.last_name" },
                { "Email", "u.email" },
                { "OrganisationName", "o.organisation_name" },
                { "MobileNumber", "u.mobile_number" },
                { "CountryCode", "c.phone_code" },
                { "CreatedOn", "u.created" },
                { "ModifiedOn", "u.modified" },
                {"WhatsAppNumber","u.whatsapp_number" },
                { "CompanyName", "pc.company_name" },
                { "MimetoRoles", "MimetoRoles" },
                { "Department", "Department" },
                {"DesignationName","od.name" },
                {"IsActiveUser","uo.is_active" },
                {"EmployeeNumber", "u.employee_number"},
                {"UserCreationSource","uo.user_creation_source" }
            };

            if (!allowedSortCoulmns.ContainsKey(sortColumn))
            {
                return "u.display_name";
            }
            return allowedSortCoulmns[sortColumn];
        }

        /// <summary>
        /// Returns the feature_threshold of the web-portal-users feature for the package on the
        /// invoice that organisations.invoice_id points to, if today's UTC date falls between that
        /// invoice's start and end dates, both included. If the date is outside that range, the
        /// package lacks the feature or the organisation is unknown, no row comes back and
        /// ExecuteScalar&lt;int&gt; gives 0.
        /// </summary>
        public int GetPortalUsersLimit(int orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string qry = @"SELECT  pf.feature_threshold as FeatureThreshold
                                 FROM organisations o
                                    join invoices i on i.id = o.invoice_id 
                                    join packages p on p.id= i.package_id
                                    join  package_features pf on pf.package_id = p.id and pf.feature_id = @portalUsersFeature     
                                    where o.id = @orgId and @today >= i.start_date and @today <= i.end_date;";

                // DateTime.UtcNow.Date drops the time part, so an invoice whose end_date is the
                // current UTC day still counts for that whole day.
                var userObj = new { orgId = orgId,portalUsersFeature=Features.WEB_PORTAL_USERS,today=DateTime.UtcNow.Date};
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar<int>(qry, userObj);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Counts the organisation's portal users with status 1 and is_active 1, using the same
        /// filters that CheckUserHasPortalAccess applies per user. Returns 0 when none match.
        /// </summary>
        public int GetPortalUsersCount(int orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string qry = @"SELECT count(*) 
                                   from user_organisation uo
                                where uo.organisation_id = @orgId
                                      and uo.is_portal_user = true AND uo.status = 1 AND uo.is_active=1";

                var userObj = new { orgId = orgId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar<int>(qry, userObj);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// A null userId compares as ul.user_id = NULL, which is never true in SQL, so nothing
        /// matches and the result is null. The inner join also requires a user_logins row. Only
        /// DisplayName, the two password-change dates and Email are filled.
        /// </summary>
        public UserDBO GetUserDetailsById(int? userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT u.display_name as DisplayName,
                                        u.portal_password_last_changed_on as PortalPasswordLastChangedOn,
                                        u.app_uid_password_last_changed_on as AppPasswordLastChangedOn, 
                                        ul.email as Email
                                        from users as u
                                        join user_logins as ul on ul.user_id=u.id
                                        WHERE ul.user_id=@userId";
                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<UserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        public Dictionary<int, List<int>> GetOrgRolesByUserId(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {

                string userQry = @"SELECT
                            mimeto_role_id,
                            org_id
                        FROM user_mimeto_role 
                        WHERE user_id = @userId;";
                connClosedAfterMethodCall = OpenConnection();
                var parameters = new { userId = userId };
                // The casts assume mimeto_role_id and org_id are non-null integers. A NULL in either
                // column throws while building the dictionary.
                var result = _conn.Query(userQry, parameters)
                   .GroupBy(row => (int)row.org_id)
                   .ToDictionary(
                       group => group.Key,
                       group => group.Select(row => (int)row.mimeto_role_id).ToList()
                   );
                // Example: rows (role 1, org 5), (role 3, org 5) and (role 2, org 7) give {5: [1,
                // 3], 7: [2]}. A user with no rows gets an empty dictionary, and duplicate rows
                // leave duplicate role ids in the list. The untyped Query returns dynamic rows,
                // which is why the columns are read by their raw names.
                return result;
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Returns the organisation of one active membership through the organisationId alias,
        /// which Dapper matches to the property name without regard to case. With several active
        /// memberships the chosen row is not fixed, because there is no ORDER BY. With none, the
        /// result is null.
        /// </summary>
        public UserDBO GetUserOrganisationId(int? userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  uo.organisation_id as organisationId									       
                                         FROM user_organisation uo                                       
										 where uo.user_id=@userId AND uo.is_active=1";
                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<UserDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }
        /// <summary>
        /// Unlike GetUserOrganisationId, this requires is_portal_user and returns every match.
        /// Query&lt;int&gt; reads the first column of each row, and the list is empty when the user
        /// has no such membership.
        /// </summary>
        public List<int> GetUserConnectedOrganisationId(int? userId) {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  uo.organisation_id as organisationId									       
                                         FROM user_organisation uo                                       
										 where uo.user_id=@userId AND uo.is_portal_user=true AND uo.is_active=1";
                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<int>(userQry, parameters).ToList();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }
        /// <summary>
        /// Follows organisations.invoice_id, so it returns the invoice currently linked to the
        /// organisation whatever its dates. InvoiceId comes from the organisation row, and the
        /// invoice's own Id is not selected. Returns null when the organisation is unknown or the
        /// join finds no invoice.
        /// </summary>
        public InvoicesDBO GetInvoiceDetails(int? orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  i.package_id as PackageId,
                                         o.invoice_id as InvoiceId,
                                         i.start_date as StartDate, 
										 i.end_date as EndDate                                         
                                         FROM organisations o
                                         join invoices i on o.invoice_id=i.id
                                         where o.id=@orgId";
                var userObj = new { orgId = orgId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<InvoicesDBO>(userQry, userObj).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Finds the invoice through invoices.organisation_id, including both dates, on the UTC
        /// date. It can therefore return a different invoice from GetInvoiceDetails and
        /// GetPortalUsersLimit, which follow organisations.invoice_id. When active invoices
        /// overlap, which one is returned is not fixed.
        /// </summary>
        public InvoicesDBO GetActiveInvoice(int? orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  i.package_id as PackageId,
                                         i.id as Id,
                                         i.start_date as StartDate, 
										 i.end_date as EndDate                                         
                                         FROM invoices i
                                         where i.organisation_id=@orgId and @today>=i.start_date and @today<=i.end_date";
                var userObj = new {orgId=orgId,today=DateTime.UtcNow.Date};
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<InvoicesDBO>(userQry, userObj).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Dapper expands the list after In into one parameter per element. The selected columns do
        /// not include organisation_id, so the returned invoices carry no field that links each one
        /// to its organisation.
        /// </summary>
        public List<InvoicesDBO> GetAllActiveInvoice(List<int> orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  i.package_id as PackageId,
                                         i.id as Id,
                                         i.start_date as StartDate, 
										 i.end_date as EndDate                                         
                                         FROM invoices i
                                         where i.organisation_id In @orgId and @today>=i.start_date and @today<=i.end_date";
                var userObj = new { orgId = orgId, today = DateTime.UtcNow.Date };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<InvoicesDBO>(userQry, userObj).ToList();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Picks the invoice with the latest end_date, whether it has expired, is current or has
        /// not started yet. The database breaks ties, and the result is null when the organisation
        /// has no invoices.
        /// </summary>
        public InvoicesDBO GetLatestInvoice(int? orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT i.package_id as PackageId,
                                i.id as Id,
                                i.start_date as StartDate,
                                i.end_date as EndDate
                                FROM invoices i
                                WHERE i.organisation_id=@orgId ORDER BY i.end_date DESC LIMIT 1;";
                var userObj = new { orgId = orgId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<InvoicesDBO>(userQry, userObj).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }
        /// <summary>
        /// Fetches a package by id. A null pakgId matches nothing in SQL and yields null.
        /// </summary>
        public PackagesDBO GetCurrentPackage(int? pakgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT  p.id as Id, 
										 p.name as PackageName,
                                         p.price_per_month_usd as PricePerMonthUSD,
                                         p.price_per_month_inr as PricePerMonthINR
                                         FROM packages p
                                         where p.id=@pakgId";
                var userObj = new { pakgId = pakgId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<PackagesDBO>(userQry, userObj).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Only features linked to the package through package_features appear, ordered by
        /// features.sorting_order. Enabled and FeatureThreshold come from that link row, not from
        /// the feature itself.
        /// </summary>
        public List<FeaturesDBO> GetUserPackageFeatures(int? packId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT f.id as Id,
                                        f.feature_name as FeatureName,
                                        pf.package_id as PackageId,
                                        pf.feature_threshold as FeatureThreshold,
                                        pf.enabled as Enabled                                      
                                        from features as f                                      
                                        join package_features as pf on pf.feature_id=f.id
                                        where pf.package_id=@packId order by f.sorting_order ";
                var userObj = new { packId = packId};
                connClosedAfterMethodCall = OpenConnection();
                return _conn.Query<FeaturesDBO>(userQry, userObj).ToList();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// True when the user has at least one membership, in any organisation, that is a portal
        /// membership with status 1 and is active.
        /// </summary>
        public bool CheckUserHasPortalAccess(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string qry = @"SELECT count(*) 
                                   from user_organisation uo
                                where uo.user_id = @userId
                                      and uo.is_portal_user=true and uo.status=1 AND uo.is_active=1";

                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar <int>(qry, parameters)>=1;
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// Same as CheckUserHasPortalAccess without the is_portal_user condition, so every user for
        /// whom that method returns true also gets true here.
        /// </summary>
        public bool CheckUserHasAppAccess(int userId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string qry = @"SELECT count(*) 
                                   FROM user_organisation uo
                                WHERE uo.user_id = @userId
                                      AND uo.status=1 AND uo.is_active=1";

                var parameters = new { userId = userId };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar<int>(qry, parameters) >= 1;
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }

        /// <summary>
        /// All joins are inner, so the result is null if the users, user_logins or organisations
        /// row is missing or the membership is inactive.
        /// </summary>
        public OrganisationDBO GetUserOrganisationDetailsByUserId(int userId,int orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT u.display_name as DisplayName,
                                    ul.email as Email,
                                    o.organisation_name as OrganisationName,
                                    o.organisation_uid as OrganisationUid
                                from user_organisation uo
                                join users u on u.id = uo.user_id
                                join user_logins ul on ul.user_id = uo.user_id
                                join organisations o on o.id = uo.organisation_id
                                WHERE uo.organisation_id = @orgId AND uo.user_id = @userId AND uo.is_active=1;";
                connClosedAfterMethodCall = OpenConnection();
                var parameters = new { userId = userId,orgId=orgId };
                return _conn.Query<OrganisationDBO>(userQry, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }
        /// <summary>
        /// Takes the numerically largest package_id among the organisation's invoices that have not
        /// ended before today's UTC date. Only end_date is checked, so invoices whose start_date is
        /// still ahead are included. With no such invoice, MAX yields NULL and
        /// ExecuteScalar&lt;int&gt; gives 0.
        /// </summary>
        public int GetHighestPackageId(int? orgId)
        {
            bool connClosedAfterMethodCall = false;
            try
            {
                string userQry = @"SELECT MAX(i.package_id) as PackageId
                                        FROM invoices i 
                                 WHERE i.organisation_id = @orgId AND @today<= i.end_date ";
                var userObj = new { orgId = orgId, today= DateTime.UtcNow.Date };
                connClosedAfterMethodCall = OpenConnection();
                return _conn.ExecuteScalar<int>(userQry, userObj);
            }
            finally
            {
                CloseConnection(connClosedAfterMethodCall);
            }
        }
    }
}

/*
 * Reads and writes users' organisation memberships, portal-user listings, login credentials and
 * the incident locations (sites) assigned to users, all against MySQL through Dapper. Every method
 * follows the same pattern: build the SQL text, open the shared _conn through OpenConnection, run
 * one Dapper call with a model or anonymous parameter object, and hand the flag OpenConnection
 * returned to CloseConnection in a finally block. Several writers change the object they are given
 * before binding it, by stamping times, turning null flags into false or replacing passwords with
 * hashes. Reads keep only active locations and signal no match with an empty list, null or 0,
 * depending on the return type.
 */
using BCrypt.Net;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {      
        /// <summary>
        /// Updates one membership row, matched by user, organisation and role, from the passed
        /// object. It changes that object in place (ModifiedOn and the three nullable flags) before
        /// binding it. Because the role is also part of the WHERE, a row is only found under the
        /// role it already holds. A caller can use the returned count to see whether any row
        /// matched.
        /// </summary>
        public int UpdateUserOrganisation(UserOrganisationDBO userOrgDetails)
        {
            // Starts false so that, if anything throws before OpenConnection returns, the finally
            // block still hands CloseConnection a defined value.
            bool isOpened = false;
            try
            {
                // Stamped in UTC on the caller's own object, so after the call the caller holds
                // the same ModifiedOn that was written.
                userOrgDetails.ModifiedOn = DateTime.UtcNow;
                // Null flags become false so the columns are written as false rather than NULL.
                userOrgDetails.IsSelectAll = !userOrgDetails.IsSelectAll.HasValue ? false : userOrgDetails.IsSelectAll;
                userOrgDetails.IsSelectAllFieldStaff = !userOrgDetails.IsSelectAllFieldStaff.HasValue ? false : userOrgDetails.IsSelectAllFieldStaff;
                userOrgDetails.ShowAllIncidents = !userOrgDetails.ShowAllIncidents.HasValue ? false : userOrgDetails.ShowAllIncidents;

                // The statement is built in pieces because the SET list varies. Each optional
                // piece ends with a comma because fixed columns always follow it.
                StringBuilder queryStr = new StringBuilder();
                queryStr.Append(@"UPDATE user_organisation uo
                                        SET uo.verification_status=@VerificationStatus,
                                            uo.modified_at=@ModifiedOn,
                                            uo.role_id=@Role, ");
                // user_login_id is only written when a value is supplied; otherwise the row keeps
                // its current login link.
                if (userOrgDetails.UserLoginId != null)
                {
                    // The trailing comma is required because select_all_division is always
                    // appended next.
                    queryStr.Append(" uo.user_login_id = @UserLoginId, ");
                }
                // Every column here is written on each call, so a property the caller left unset
                // is stored as its default rather than skipped. Only user_login_id is optional.
                queryStr.Append(@" uo.select_all_division=@IsSelectAll,
                                            uo.select_all_division_field_staff=@IsSelectAllFieldStaff,
                                            uo.show_all_incidents = @ShowAllIncidents,
                                            uo.created_date = @OrgUserCreatedOn,
                                            uo.receive_all_ptw_notification = @ReceiveAllPtwNotifications,
                                            uo.see_all_ptws = @SeeAllPtws,
                                            uo.see_all_inspections = @SeeAllInspections,
                                            uo.user_type = @UserType,
                                            uo.exempt_from_geofencing = @ExemptFromGeofencing,
                                            uo.send_notifications_on_checked_out = @SendNotificationsOnCheckedOut,
                                            uo.additional_qualifications = @AdditionalQualifications,
                                            uo.is_active=@IsActive,
                                            uo.contract_started_on=@ContractStartedOn,
                                            uo.contract_expires_on=@ContractEndsOn
                                        WHERE uo.user_id=@UserId AND uo.organisation_id=@OrganisationId AND uo.role_id=@Role");

                isOpened = OpenConnection();
                // Returns the number of rows changed, which can be 0.
                return _conn.Execute(queryStr.ToString(), userOrgDetails);
            }
            finally
            {
                // The finally block runs on success and on a thrown database error alike, so the
                // connection state is handled either way.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the photo and stamps the modification time on the passed object before
        /// writing.
        /// </summary>
        public int UpdateUserPicture(UserDBO user)
        {
            bool isOpened = false;
            try
            {
                user.ModifiedOn = DateTime.UtcNow;
                // Only photo and modified are written. The row is matched by Id alone, so an
                // unknown id changes nothing and returns 0.
                string queryStr = @"UPDATE users u
                                    SET u.photo=@Photo,
                                        u.modified=@ModifiedOn
                                WHERE u.id=@Id";

                isOpened = OpenConnection();
                return _conn.Execute(queryStr, user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns active portal users with role 2 in the given organisations, filtered by optional
        /// site, search text and sort order. It returns one page or the whole list, and when paging
        /// is on it sets recordCount to the total before paging. The filters are appended to one
        /// SQL string in a fixed order (SELECT, joins and WHERE, extra AND conditions, ORDER BY,
        /// LIMIT), so each piece lands in the right clause. Dapper expands orgIds as an IN list,
        /// and an empty list yields no users.
        /// </summary>
        public List<UserDBO> GetPortalUsers(List<int> orgIds, UsersFilter usersFilter, out int recordCount)
        {
            bool isOpened = false;
            try
            {
                // A StringBuilder is used because the SELECT prefix, the extra conditions, the
                // ORDER BY and the LIMIT all depend on the filter.
                StringBuilder queryStr = new StringBuilder();
                // Paging is on when either value is positive. The same test is repeated before the
                // LIMIT clause and before choosing QueryMultiple, and all three must agree.
                // Otherwise the second result set (FOUND_ROWS) would be missing or never read.
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL count every matching row even though LIMIT
                    // returns only one page of them.
                    queryStr.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    queryStr.Append(@"SELECT ");
                }

                // DISTINCT is needed because the left join to incident_sites gives one row per
                // assigned location. A user with three sites would otherwise be listed three
                // times.
                queryStr.Append(@" DISTINCT
                                    u.id as Id ,
                                    u.photo as Photo,
                                    u.first_name as FirstName,
                                    u.last_name as LastName,
                                    u.display_name as DisplayName,
                                    ul.email as Email,
                                    u.country_id as CountryId,
                                    c.phone_code as CountryCode,
                                    u.mobile_number as MobileNumber,
                                    u.whatsapp_number as WhatsAppNumber,
                                    uo.role_id as Role,
                                    u.status as Status,
                                    u.created as CreatedOn,
                                    u.modified as ModifiedOn,
                                    uo.verification_status as VerificationStatus,                                    
                                    o.organisation_name as OrganisationName,
                                    o.id as OrganisationId,
                                if(u.id=ofs.user_id and o.id=ofs.organisation_id, 'true', 'false') as IsFieldStaff
                                from users as u
                                left join countries as c on c.id = u.country_id
                                join user_organisation as uo on uo.user_id = u.id
                                join organisations as o on o.id = uo.organisation_id
                                join user_logins as ul on ul.id = uo.user_login_id
                                left join organisation_field_staff as ofs on u.id = ofs.user_id and o.id = ofs.organisation_id            
                                left join incident_sites ils on ils.user_id = u.id
                                left join incident_locations l on l.id = ils.incident_location_id AND
                                    l.status = @Status AND l.is_active = @Status
                                WHERE uo.organisation_id IN @orgIds AND uo.role_id=2 AND uo.is_portal_user=true AND uo.is_active =1");

                // Only active locations join to l, so this filter keeps just users who hold at
                // least one active site from the list. Because it tests l.id, users with no
                // matching site drop out.
                if (usersFilter.LocationId != null)
                {
                    // LocationIds is bound from usersFilter.LocationId and expanded into the IN
                    // list. A user who matches two listed sites still comes back once, because the
                    // selected columns of both rows are identical and DISTINCT folds them.
                    queryStr.Append(" AND l.id IN @LocationIds ");
                }

                // A term made only of whitespace adds no condition, so "   " lists the same users
                // as an empty term.
                if (!string.IsNullOrWhiteSpace(usersFilter.SearchTerm))
                {
                    // The search terms are wrapped in one pair of brackets so the ORs stay inside
                    // the preceding AND conditions. Without them, a match on any field would
                    // bypass the organisation, role and active filters.
                    queryStr.Append(" and ");
                    // Every fragment after the first starts with OR, so joining them with spaces
                    // gives one unbroken OR chain.
                    string displayName = "u.display_name LIKE @SearchTerm";
                    string organisationName = "OR o.organisation_name  LIKE @SearchTerm";
                    string mobileNumber = "OR u.mobile_number LIKE @SearchTerm";
                    string countryCode = "OR c.phone_code LIKE @SearchTerm";
                    string createdDate = "OR u.created LIKE @SearchTerm";
                    string modifiedDate = "OR u.modified LIKE @SearchTerm";
                    string first_name = "OR u.first_name LIKE @SearchTerm";
                    string last_name = "OR u.last_name LIKE @SearchTerm";
                    string email = "OR u.email LIKE @SearchTerm";

                    // For the term ann the bound value is %ann%, so a field matches when it
                    // contains ann anywhere. The date columns are compared through LIKE against
                    // their text form, so a term such as 2021- matches dates with that prefix.
                    string sqlSearchTermStr = "(" + displayName + " " + first_name + " " + last_name + " " + email + "  " + organisationName + " " + mobileNumber + " " + countryCode + " " + createdDate + " " + modifiedDate + " )";
                    queryStr.Append(sqlSearchTermStr);
                }

                // The loop runs over SortingOrder and indexes SortingColumn with the same
                // position. SortingColumn must therefore hold at least as many entries as
                // SortingOrder, or indexing fails.
                if (usersFilter.SortingColumn != null && usersFilter.SortingOrder != null && usersFilter.SortingOrder.Count > 0)
                {
                    // These hold only the current sort entry and are overwritten on each pass.
                    string sqlColumnName = string.Empty;
                    string sqlOrderBy = string.Empty;
                    string columnStr = string.Empty;
                    for (int i = 0; i < usersFilter.SortingOrder.Count; i++)
                    {
                        // The column value is turned into text with ToString before being mapped
                        // to a database column name.
                        sqlColumnName = usersFilter.SortingColumn[i].ToString();
                        // Only the literal words "asc" or "desc" ever reach the ORDER BY. The
                        // column part goes through ReturnDBColumnName.
                        sqlOrderBy = ReturnSortDirection(usersFilter.SortingOrder[i].ToString());
                        // Each entry becomes the mapped column, a space, and the direction word.
                        // For a direction of " Desc " the entry ends in desc.
                        columnStr = ReturnDBColumnName(sqlColumnName) + " " + sqlOrderBy;

                        // The first entry opens ORDER BY and later entries follow after commas.
                        // With two entries, rows are sorted by the first and ties are broken by
                        // the second.
                        if (i == 0)
                        {
                            queryStr.Append(" order by " + columnStr);
                        }
                        else
                        {
                            queryStr.Append(" , " + columnStr);
                        }
                    }
                }
                else
                {
                    // When no sort is given, the newest users are listed first.
                    queryStr.Append(" order by u.created desc");
                }

                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    // Both values are bound straight into MySQL's "LIMIT offset, count" form. The
                    // first one is the number of rows skipped, so with PageNumber 20 and PageLimit
                    // 10 rows 21 to 30 come back.
                    queryStr.Append(" Limit @pageNumber, @pageLimit; ");
                    // FOUND_ROWS() returns the row count the previous SQL_CALC_FOUND_ROWS query
                    // would have produced without LIMIT. It must run in the same batch on the same
                    // connection, so it goes right after the paged SELECT.
                    queryStr.Append(" SELECT FOUND_ROWS();");// For record count
                }

                // The connection is opened only once the SQL text is complete.
                isOpened = OpenConnection();

                // One parameter object serves both paths. SearchTerm is always wrapped in % signs,
                // so a null term becomes %%, but that value only matters when the search clause
                // was appended, which happens only for a non-blank term.
                var parameters = new
                {
                    pageNumber = usersFilter.PageNumber,
                    pageLimit = usersFilter.PageLimit,
                    orgIds = orgIds,
                    LocationIds = usersFilter.LocationId,
                    Status = RecordStatus.Active,
                    SearchTerm = "%" + usersFilter.SearchTerm + "%"
                };

                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    // QueryMultiple runs both statements in one round trip. The result sets must
                    // be read in order: the page first, then the count.
                    SqlMapper.GridReader result = _conn.QueryMultiple(queryStr.ToString(), parameters);

                    // Columns map to UserDBO by their aliases. IsFieldStaff comes back as the text
                    // true or false. When no field-staff row joins, the comparison with NULL makes
                    // if() return false.
                    List<UserDBO> list = result.Read<UserDBO>().ToList();
                    // Single() needs exactly one row from the count query, which SELECT
                    // FOUND_ROWS() always yields.
                    recordCount = result.Read<int>().Single();

                    return list;
                }
                else
                {
                    // Without paging no total is computed, so callers get 0 here rather than the
                    // list length.
                    recordCount = 0;
                    // Without LIMIT, every matching user is returned in a single list.
                    return _conn.Query<UserDBO>(queryStr.ToString(), parameters).ToList();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps any client value to a fixed SQL direction. " DESC " becomes "desc"; null, empty or
        /// anything else becomes "asc".
        /// </summary>
        private static string ReturnSortDirection(string sortOrder)
        {
            return sortOrder != null && string.Equals(sortOrder.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
        }

        /// <summary>
        /// Lists portal-role users across all organisations. Status values are written as the
        /// literal 1 rather than bound, unlike the filtered query.
        /// </summary>
        public List<UserDBO> GetAllPortalUsers()
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                // Unlike GetPortalUsers, there is no organisation, portal-flag or paging filter.
                // The query only requires role 2, an active user (u.status) and an active
                // membership (uo.status and uo.is_active). A user in two organisations still
                // appears twice, because OrganisationId is among the selected columns.
                queryStr.Append(@"SELECT DISTINCT
	                            u.id as Id,
	                            u.photo as Photo,
	                            u.first_name as FirstName,
	                            u.last_name as LastName,
	                            u.display_name as DisplayName,
	                            ul.email as Email,
	                            u.country_id as CountryId,
	                            c.phone_code as CountryCode,
	                            u.mobile_number as MobileNumber,
	                            u.whatsapp_number as WhatsAppNumber,
	                            uo.role_id as Role,
	                            u.status as Status,
	                            u.created as CreatedOn,
	                            u.modified as ModifiedOn,
	                            uo.verification_status as VerificationStatus,
                                uo.organisation_id as OrganisationId
                            FROM users as u
                            LEFT JOIN countries as c on c.id = u.country_id
                            JOIN user_organisation as uo on uo.user_id = u.id
                            JOIN user_logins as ul on ul.id = uo.user_login_id
                            LEFT JOIN organisation_field_staff as ofs on u.id = ofs.user_id
                            LEFT JOIN incident_sites ils on ils.user_id = u.id
                            LEFT JOIN incident_locations l on l.id = ils.incident_location_id AND
                                l.status = 1 AND l.is_active = 1
                            WHERE uo.role_id = 2 AND u.status = 1 AND uo.status = 1 AND uo.is_active = 1;");

                isOpened = OpenConnection();
                // No parameters are passed, since every filter value is written into the SQL
                // itself.
                return _conn.Query<UserDBO>(queryStr.ToString()).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the active portal users of the given organisations as user and organisation pairs,
        /// ordered by organisation.
        /// </summary>
        public List<PortalUserOrganisationDBO> GetAllPortalUsersByOrgIds(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                // DISTINCT applies to the whole selected row, not just user_id. A user in two
                // organisations therefore yields two pairs, while repeated rows for the same pair
                // fold into one.
                queryStr.Append(@"SELECT DISTINCT(user_id) AS UserId,
                                      organisation_id AS OrgId
                                      FROM user_organisation 
                                      WHERE is_portal_user = 1 AND is_active = 1 AND organisation_id IN @orgIds
                                      ORDER By organisation_id;");

                isOpened = OpenConnection();
                return _conn.Query<PortalUserOrganisationDBO>(queryStr.ToString(), new { orgIds = orgIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the same user and organisation pairs as GetAllPortalUsersByOrgIds, but selects
        /// members by role instead of by the portal-user flag.
        /// </summary>
        public List<AppUserOrganisationDBO> GetAllAppUsersByOrgIds(Role role, List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                queryStr.Append(@"SELECT DISTINCT(user_id) AS UserId,
                                      organisation_id AS OrgId
                                      FROM user_organisation 
                                      WHERE role_id = @role AND is_active = 1 AND organisation_id IN @orgIds
                                      ORDER By organisation_id;");

                isOpened = OpenConnection();
                // The Role enum is bound as its underlying integer for the comparison with
                // role_id.
                return _conn.Query<AppUserOrganisationDBO>(queryStr.ToString(), new { role = role, orgIds = orgIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active locations assigned to a user, with coordinates and zoom level, or an
        /// empty list when there are none.
        /// </summary>
        public List<IncidentSitesDBO> GetIncidentSiteByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                // The WHERE tests columns of il, so a site row whose location is missing or
                // inactive has NULL there and is dropped. The left join therefore acts like an
                // inner join.
                queryStr.Append(@"SELECT il.id as Id,
                                il.latitude as Latitude,
                                il.location_name as LocationName,
                                il.location_address as LocationAddress,
                                il.longitude as Longitude,
                                il.zoom_level as ZoomLevel
                                FROM incident_sites as i
                                left join incident_locations il on i.incident_location_id=il.id
                                where i.user_id=@userId AND
                                      il.status = @Status AND
                                      il.is_active = @Status");

                // RecordStatus.Active is bound once and used for both the status and the is_active
                // check.
                var param = new
                {
                    userId = userId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<IncidentSitesDBO>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the ids of the user's active assigned locations.
        /// </summary>
        public List<int> GetIncidentSiteBySystemUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"SELECT il.id as Id
                                FROM incident_sites as i
                                left join incident_locations il on i.incident_location_id=il.id
                                where i.user_id=@UserId AND il.status = @Status AND il.is_active = @Status";

                // Status is given as the literal 1 here, whereas the neighbouring methods bind
                // RecordStatus.Active.
                var param = new
                {
                    UserId = userId,
                    Status = 1
                };

                isOpened = OpenConnection();
                // Query<int> reads the single id column of each row.
                return _conn.Query<int>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up one assigned location for a user and returns its details only when that
        /// location is active.
        /// </summary>
        public IncidentSitesDBO GetIncidentSiteByUserIdAndLocationId(int userId, int locationId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                queryStr.Append(@"SELECT il.id as Id,
                                il.latitude as Latitude,
                                il.location_name as LocationName,
                                il.location_address as LocationAddress,
                                il.longitude as Longitude,
                                il.zoom_level as ZoomLevel
                                FROM incident_sites as i
                                left join incident_locations il on i.incident_location_id=il.id
                                where i.user_id=@userId and i.incident_location_id = @locationId AND
                                     il.status = @Status AND il.is_active = @Status");

                var param = new
                {
                    userId = userId,
                    locationId = locationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Returns null when the user has no active site with this location.
                return _conn.Query<IncidentSitesDBO>(queryStr.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every location id linked to the user in incident_sites. There is no join and no
        /// status check, so ids of inactive locations are included, and duplicate link rows would
        /// repeat.
        /// </summary>
        public List<int> GetExistingLocationIdsByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"SELECT i.incident_location_id
                         FROM incident_sites AS i
                         WHERE i.user_id = @userId";

                var param = new { userId = userId };

                isOpened = OpenConnection();
                return _conn.Query<int>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs the same query as GetExistingLocationIdsByUserId and copies the results into a new
        /// List through its constructor.
        /// </summary>
        public List<int> GetIncidentSitesByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"SELECT incident_location_id 
                         FROM incident_sites 
                         WHERE user_id = @userId";

                var param = new { userId = userId };

                isOpened = OpenConnection();
                // Unlike GetExistingLocationIdsByUserId, no status filter applies here, so ids of
                // inactive locations are included too.
                return new List<int>(_conn.Query<int>(queryStr.ToString(), param));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user's active assigned locations in one organisation, sorted by name, with
        /// the geofence and centre included as text.
        /// </summary>
        public async Task<List<IncidentSitesDBO>> GetIncidentSiteByUserIdOrgId(int userId, int? orgId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                // ST_AsText turns the spatial columns into well-known text strings so they can map
                // to the string properties GeoFenceText and CenterText.
                queryStr.Append(@"SELECT distinct il.id as Id,
                                il.location_name as LocationName,
                                il.longitude as Longitude,
                                il.latitude as Latitude,
                                il.location_address as LocationAddress,
                                ST_AsText(il.geo_fence) as GeoFenceText,
                                ST_AsText(il.center) as CenterText,
                                il.zoom_level as ZoomLevel
                                FROM incident_sites as i 
                                left join incident_locations il on i.incident_location_id=il.id 
                               where i.user_id=@userId and il.organisation_id=@orgId and il.status=@Status AND il.is_active = @Status
                               order by il.location_name asc;");

                // orgId may be null. In that case il.organisation_id = NULL is never true in SQL,
                // so the list comes back empty.
                var param = new
                {
                    userId = userId,
                    orgId = orgId,
                    Status = RecordStatus.Active
                };

                // The connection flag is taken before the await, so the finally block releases the
                // same connection once the awaited query finishes or throws.
                isOpened = OpenConnection();
                // The query is awaited inside the try so the finally block closes the connection
                // only after the results are read.
                return (await _conn.QueryAsync<IncidentSitesDBO>(queryStr.ToString(), param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the coordinates of one location by id, with no status filter. An unknown id
        /// yields an empty list.
        /// </summary>
        public List<LatLongDBO> GetLatLong(int Id)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"select latitude as Lat, longitude as Lng from incident_locations where id = @Id";
                var param = new { Id = Id };

                isOpened = OpenConnection();
                return _conn.Query<LatLongDBO>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of the active locations in an organisation that are assigned to the
        /// given user.
        /// </summary>
        public List<int> GetIncidentLocationsByOrgIdUserId(int orgId, int userId)
        {
            bool isOpened = false;

            try
            {
                StringBuilder queryStr = new StringBuilder();
                // The inner join plus GROUP BY returns each location id once, even if the user is
                // linked to it several times.
                queryStr.Append(@"SELECT il.id as Id 
                               FROM incident_sites as i join incident_locations il on i.incident_location_id=il.id 
                               where il.organisation_id=@orgId and il.status = @Status AND il.is_active = @Status and i.user_id=@userId group by il.id;");

                var param = new
                {
                    orgId = orgId,
                    Status = RecordStatus.Active,
                    userId = userId
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes the links between one user and the given locations, and returns how many links
        /// were deleted.
        /// </summary>
        public int DeleteIncidentSitesByLocationIds(List<int> locationIds, int userId)
        {
            bool isOpened = false;
            try
            {
                // Only rows of this user are removed. An empty locationIds list deletes nothing
                // and returns 0.
                string queryStr = @"DELETE FROM incident_sites
                                    WHERE user_id = @userId and incident_location_id IN @locationIds;";

                isOpened = OpenConnection();
                var param = new
                {
                    userId = userId,
                    locationIds = locationIds
                };
                // Dapper expands locationIds into one parameter per element. For the ids 4 and 7,
                // the statement deletes this user's rows whose incident_location_id is 4 or 7.
                return _conn.Execute(queryStr, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of all active locations in an organisation, whoever they are assigned
        /// to.
        /// </summary>
        public List<int> GetIncidentLocationsByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                queryStr.Append(@"SELECT il.id as Id
	                            FROM incident_locations as il                            
                                where il.organisation_id=@orgId AND
                                      il.status=@Status AND il.is_active = @Status");

                var param = new
                {
                    orgId = orgId,
                    Status = RecordStatus.Active                    
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks that a site belongs to the organisation and is active, and returns its id when it
        /// does.
        /// </summary>
        public int? IncidentLocationByOrgIdAndSiteId(int orgId, int siteId)
        {
            bool isOpened = false;
            try
            {
                // All four conditions must hold, so a site from another organisation gives the
                // same result as a missing one.
                string queryStr = @"SELECT il.id as Id
	                            FROM incident_locations as il                            
                                where il.organisation_id = @orgId AND il.id = @siteId AND 
                                      il.status = @Status AND il.is_active = @Status;";

                var param = new
                {
                    orgId = orgId,
                    siteId = siteId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                // With Query<int>, a missing row yields 0, not null, so callers see 0 when no
                // active location matches.
                return _conn.Query<int>(queryStr.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a login row from the passed object, hashing its passwords in place first, and
        /// returns the id of the new row.
        /// </summary>
        public int InsertUserLoginDetails(UserLoginDBO userLoginDetails)
        {
            bool isOpened = false;
            try
            {
                // Blank passwords are stored as given, without hashing. Hashing replaces the value
                // on the passed object, so passing the same object in again would hash the hash.
                if (!string.IsNullOrWhiteSpace(userLoginDetails.Password))
                {
                    userLoginDetails.Password = PasswordHelper.HashPassword(userLoginDetails.Password);
                }
                if (!string.IsNullOrWhiteSpace(userLoginDetails.AppPassword))
                {
                    userLoginDetails.AppPassword = PasswordHelper.HashPassword(userLoginDetails.AppPassword);
                }
                // Both statements run in one ExecuteScalar call. The INSERT yields no result set,
                // so the first value read is the one from the SELECT.
                string queryStr = @"INSERT INTO user_logins(user_id,organisation_id,email,password,user_uid,app_password)
                                        VALUES(@UserId,@OrganisationId,@Email,@Password,@UserUid,@AppPassword);
                                        SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID() returns a 64-bit unsigned value, so Convert.ToInt32 is used to
                // narrow it. An id above int.MaxValue would raise an OverflowException.
                isOpened = OpenConnection();
                // LAST_INSERT_ID() is per connection, so it must run in the same batch as the
                // INSERT. It returns the new user_logins id.
                return Convert.ToInt32(_conn.ExecuteScalar(queryStr, userLoginDetails));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the password, email, uid and app password of a user's login row in one
        /// organisation, after hashing the password fields in place.
        /// </summary>
        public int UpdateUserLoginDetails(UserLoginDBO userLoginDetails)
        {
            bool isOpened = false;
            try
            {
                // These fields are hashed unconditionally, so they must hold plain text when this
                // method is called.
                if (!string.IsNullOrWhiteSpace(userLoginDetails.Password))
                {
                    userLoginDetails.Password = PasswordHelper.HashPassword(userLoginDetails.Password);
                }
                if (!string.IsNullOrWhiteSpace(userLoginDetails.AppPassword))
                {
                    userLoginDetails.AppPassword = PasswordHelper.HashPassword(userLoginDetails.AppPassword);
                }

                // Password and app_password are always written, so a blank or null value on the
                // object replaces the stored value as given. The <=> operator is MySQL's
                // NULL-aware equality: when OrganisationId is null it matches rows whose
                // organisation_id is NULL, where = would match none.
                string queryStr = @"UPDATE user_logins u
                                    SET u.password = @Password, u.email = @Email, u.user_uid = @UserUid, u.app_password = @AppPassword                                               
                                WHERE u.user_id=@UserId AND u.organisation_id <=> @OrganisationId";

                isOpened = OpenConnection();
                return _conn.Execute(queryStr.ToString(), userLoginDetails);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a time-zone region name to the id of its row in timezones.
        /// </summary>
        public int GetDefaultTimeZoneIdByRegion(string timeRegion)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"SELECT id FROM timezones WHERE timezone_region = @timeRegion";

                var param = new
                {
                    timeRegion = timeRegion
                };
                
                isOpened = OpenConnection();
                // Returns 0 when the region is unknown. If several rows share a region, the first
                // one returned is used.
                return _conn.Query<int>(queryStr, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates a login row like UpdateUserLoginDetails, with two differences: it keeps the
        /// stored password when none is given, and it hashes only values that are not already
        /// hashes. It therefore accepts either plain or stored values.
        /// </summary>
        public int UpdateUserLoginDetailsAndConditionallyUpdatePassword(UserLoginDBO userLoginDetails)
        {
            bool isOpened = false;
            try
            {
                // Starts the SET list. The optional password piece ends with a comma because the
                // email column always follows it.
                StringBuilder queryStr = new StringBuilder(@"UPDATE user_logins u
                                    SET ");

                // The password column is only included when a value is supplied, so a blank value
                // keeps the stored hash. A value that is already hashed is written unchanged, so
                // it is not hashed twice.
                if (!string.IsNullOrWhiteSpace(userLoginDetails.Password))
                {
                    // A plain value is replaced by its hash. A value that IsHashedPassword
                    // recognises is bound as it is.
                    userLoginDetails.Password = PasswordHelper.IsHashedPassword(userLoginDetails.Password) ? userLoginDetails.Password : PasswordHelper.HashPassword(userLoginDetails.Password);
                    queryStr.Append("u.password = @Password, ");
                }

                // app_password is always written. An already-hashed value is kept, while a blank
                // one is stored as given.
                if (!string.IsNullOrWhiteSpace(userLoginDetails.AppPassword) && !PasswordHelper.IsHashedPassword(userLoginDetails.AppPassword))
                {
                    userLoginDetails.AppPassword = PasswordHelper.HashPassword(userLoginDetails.AppPassword);
                }

                // Uses the same row match as UpdateUserLoginDetails, including the NULL-aware
                // organisation comparison.
                queryStr.Append(@"u.email = @Email, u.user_uid = @UserUid, u.app_password = @AppPassword
                                WHERE u.user_id=@UserId AND u.organisation_id <=> @OrganisationId");

                isOpened = OpenConnection();
                // Returns the number of login rows the statement touched, which is 0 when no user
                // and organisation pair matches.
                return _conn.Execute(queryStr.ToString(), userLoginDetails);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches a user's field-staff link for an organisation. The returned object carries only
        /// the two ids it was looked up by.
        /// </summary>
        public OrganisationFieldStaffDBO GetOrgFieldStaffRecord(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                string queryStr = @"SELECT ofs.user_id as UserId,
                                        ofs.organisation_id as OrgId
                                 from organisation_field_staff as ofs
                                 WHERE user_id=@userId AND organisation_id=@orgId";

                var param = new
                {
                    userId = userId,
                    orgId = orgId
                };

                isOpened = OpenConnection();
                // Returns null when the user is not field staff for the organisation.
                return _conn.Query<OrganisationFieldStaffDBO>(queryStr.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of the organisations in which the user has an active membership, each id
        /// once.
        /// </summary>
        public List<int> GetUserOrganisationsById(int userId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder queryStr = new StringBuilder();
                // GROUP BY returns each organisation once even if the user holds several roles in
                // it.
                queryStr.Append(@"SELECT organisation_id as OrgId
	                            FROM user_organisation
                                where user_id = @userId AND is_active=1 group by organisation_id");

                var param = new
                {
                    userId = userId,
                };

                isOpened = OpenConnection();
                // An empty list means the user has no active membership.
                return _conn.Query<int>(queryStr.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

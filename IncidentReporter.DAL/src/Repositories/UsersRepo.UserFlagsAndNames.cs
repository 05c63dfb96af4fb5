/*
 * Part of the Dapper-based user repository that reads user names, per-organisation permission
 * flags, membership checks, invoices and escalation settings, and writes rows linking users to
 * incident locations. Each method follows the same sequence: build parameterised SQL, call
 * OpenConnection, run the query on the shared _conn, and call CloseConnection with the value
 * OpenConnection returned from a finally block. The connection is therefore handed back even when
 * the query throws. Some queries append optional WHERE clauses with a StringBuilder. A few methods
 * post-process rows in memory, grouping escalation rows by parent or building a
 * user-to-designation dictionary.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        public InvoicesDBO GetUserInvoiceDetails(List<int> orgId)
        {
            // Starts false so that if OpenConnection throws, CloseConnection in the finally block
            // still receives a defined value.
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT  i.package_id as PackageId,
                                         i.id as Id,
                                         i.start_date as StartDate, 
								         i.end_date as EndDate                                         
                                         FROM invoices i
                                         where i.organisation_id IN @orgId and @today>=i.start_date and @today<=i.end_date";

                var queryParams = new
                {
                    orgId,
                    today = DateTime.UtcNow.Date,
                };
                isOpened = OpenConnection();

                return _conn.Query<InvoicesDBO>(selectQuery, queryParams)
                            .FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up the user with this mobile number and returns a division whose assigned_to
        /// column points at that user. Returns null when the mobile number matches no user or the
        /// user has no division assigned.
        /// </summary>
        public DivisionDBO GetAssignToDetails(string mobile)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT od.assigned_to as AssignedToID 
								from organisation_divisions as od
                                join users as u on od.assigned_to=u.id
                                WHERE u.mobile_number=@mobile";

                var queryParams = new
                {
                    mobile
                };
                isOpened = OpenConnection();

                return _conn.Query<DivisionDBO>(selectQuery, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when the user has a row in division_field_staff with the FieldStaff role.
        /// ExecuteScalar yields null when no row matches, which becomes false, and a found nonzero
        /// user_id converts to true. A null userId never matches, because "= NULL" is not true in
        /// SQL.
        /// </summary>
        public bool VerifyWhetherUserIsFieldStaff(int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT dfs.user_id
                                        FROM division_field_staff dfs
                                 WHERE dfs.user_id = @userId and dfs.role_id=@roleId LIMIT 1";

                var queryParams = new
                {
                    userId,
                    roleId = Role.FieldStaff
                };
                isOpened = OpenConnection();

                var result = _conn.ExecuteScalar<bool>(selectQuery, queryParams);

                return result;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true only when an active user_organisation row has role_id 1 and
        /// show_all_incidents set. Because the query filters on show_all_incidents = 1 as well as
        /// selecting it, a missing row and an unset flag both end up as false.
        /// </summary>
        public async Task<bool> GetShowAllIncidentsFlag(int? userId, int? orgId = null)
        {
            bool isOpened = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"SELECT uo.show_all_incidents
                                    From user_organisation uo
                                 WHERE uo.user_id = @userId and uo.is_active=1");

                // Without orgId, any matching organisation of the user satisfies the check. orgId
                // is still passed as a parameter but is unused by the SQL.
                if (orgId.HasValue)
                {
                    sb.Append(@" and organisation_id = @orgId");
                }

                sb.Append(" and role_id = 1 AND uo.show_all_incidents = 1");

                var queryParams = new
                {
                    userId,
                    orgId
                };

                isOpened = OpenConnection();

                // This is the file's only asynchronous query; CloseConnection runs in the finally
                // block after the await completes.
                var result = await _conn.ExecuteScalarAsync<bool>(sb.ToString(), queryParams);

                return result;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the four visibility and notification flags for the user's role_id 1 membership
        /// rows. Unlike GetShowAllIncidentsFlag it does not filter on is_active. When orgId is
        /// omitted, a user in several organisations can match several rows; FirstOrDefault takes
        /// the first one returned, because the SQL has no ORDER BY. Returns null when nothing
        /// matches.
        /// </summary>
        public UserDBO GetPtwAndTicketFlags(int? userId, int? orgId = null)
        {
            var isOpened = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"SELECT uo.show_all_incidents AS ShowAllIncidents, uo.see_all_inspections AS SeeAllInspections, uo.see_all_ptws AS SeeAllPtws, uo.receive_all_ptw_notification AS ReceiveAllPtwNotifications
                                    From user_organisation uo
                                 WHERE uo.user_id = @userId");

                if (orgId.HasValue)
                {
                    sb.Append(@" and organisation_id = @orgId");
                }

                sb.Append(" and role_id = 1");

                var queryParams = new
                {
                    userId,
                    orgId
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(sb.ToString(), queryParams)
                            .FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same column list as GetPtwAndTicketFlags, but without the role_id = 1 filter, so
        /// memberships of any role are considered.
        /// </summary>
        public UserDBO GetAllUserOrganisationFlags(int? userId, int? orgId = null)
        {
            var isOpened = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"SELECT uo.show_all_incidents AS ShowAllIncidents, uo.see_all_inspections AS SeeAllInspections, uo.see_all_ptws AS SeeAllPtws, uo.receive_all_ptw_notification AS ReceiveAllPtwNotifications
                                    From user_organisation uo
                                 WHERE uo.user_id = @userId");

                if (orgId.HasValue)
                {
                    sb.Append(@" and organisation_id = @orgId");
                }

                var queryParams = new
                {
                    userId,
                    orgId
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(sb.ToString(), queryParams)
                            .FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true if the user is owner_id of at least one organisation. LIMIT 1 stops the
        /// scan at the first hit. No row gives null, which ExecuteScalar&lt;bool&gt; turns into
        /// false.
        /// </summary>
        public bool VerifyWhetherUserIsOwnerOfAnyOrganisation(int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT o.owner_id
                                        FROM organisations o
                                 WHERE o.owner_id = @userId LIMIT 1";

                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                var result = _conn.ExecuteScalar<bool>(selectQuery, queryParams);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user's display name or, when display_name is NULL or empty, the mobile
        /// number. NULL &lt;&gt; '' is not true in SQL, so IF falls to the else branch in both
        /// cases. Returns null when the id matches no user.
        /// </summary>
        public string GetUserNameById(int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT IF(u.display_name <> '' , u.display_name, u.mobile_number) as DisplayName
                                        from users as u
                                        WHERE u.id=@userId";

                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<string>(selectQuery, queryParams).FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the name from dashboard_users rather than users, with no fallback to the mobile
        /// number. Returns null when the user has no dashboard_users row.
        /// </summary>
        public string GetDashboardUserNameById(int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT du.name as DisplayName
                                        from dashboard_users as du
                                        WHERE du.user_id=@userId";

                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<string>(selectQuery, queryParams).FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns Id/DisplayName pairs using the same display-name fallback as GetUserNameById.
        /// Ids with no user are simply absent, and the result order is not tied to the input order.
        /// </summary>
        public List<UserDBO> GetUserNamesByIds(IEnumerable<int> userIds)
        {
            // Skips the database round trip for an empty input. Any() is called on userIds first,
            // so a null argument throws here instead of reaching the query.
            if (!userIds.Any())
            {
                return new List<UserDBO>();
            }

            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT u.id AS Id, 
                                IF(u.display_name <> '' , u.display_name, u.mobile_number) AS DisplayName
                         FROM users AS u
                         WHERE u.id IN @userIds";

                var queryParams = new
                {
                    userIds
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(selectQuery, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps each user id to the name of that user's designation. Only users who are active and
        /// belong to the given organisation through user_organisation are included. Null or empty
        /// ids, or a non-positive organisationId, return an empty dictionary without querying.
        /// </summary>
        public Dictionary<int, string> GetUserDesignationsByIds(IEnumerable<int> userIds, int organisationId)
        {
            if (userIds == null || !userIds.Any() || organisationId <= 0)
            {
                return new Dictionary<int, string>();
            }

            var isOpened = false;
            try
            {
                // LEFT JOIN keeps users who have no designation, and their value in the dictionary
                // is null. The INNER JOIN can produce one row per membership row, and GROUP BY
                // u.id collapses those back to one row per user.
                const string selectQuery = @"
                    SELECT u.id AS UserId, od.name AS DesignationName
                    FROM users AS u
                    LEFT JOIN organisation_designations AS od
                        ON od.id = u.designation_id
                    INNER JOIN user_organisation AS uo
                        ON uo.user_id = u.id
                       AND uo.organisation_id = @OrganisationId
                    WHERE u.id IN @UserIds
                      AND u.status = @Status
                    GROUP BY u.id;";

                var queryParams = new
                {
                    UserIds = userIds,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Grouping again in memory guarantees one entry per UserId, so ToDictionary cannot
                // throw on a duplicate key even if the database returns a user twice. For example,
                // two rows for user 7 give a single key 7 holding the first row's designation.
                // Rows with UserId 0 or less are dropped.
                return _conn
                        .Query<UserDesignationDbo>(selectQuery, queryParams)
                        .Where(x => x.UserId > 0)
                        .GroupBy(x => x.UserId)
                        .ToDictionary(g => g.Key, g => g.First().DesignationName);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds escalation settings whose user_id column lists this user, then merges all rows
        /// that share a ParentUuid into one EscalateDBO each.
        /// </summary>
        public List<EscalateDBO> GetEscalateNotificationsByUserId(int userId)
        {
            var isOpened = false;
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(@"SELECT 
                                    em.parent_uuid AS ParentUuid,
                                    em.division_id AS DivisionId,
                                    em.days_after_escalation AS Days,
                                    em.hrs_after_escalation AS Hrs,
                                    em.mins_after_escalation AS Min,
                                    (em.days_after_escalation * 1440 + em.hrs_after_escalation * 60 + em.mins_after_escalation) AS TotalMins,
                                    em.notification_type AS NotificationType,
                                    em.created AS CreatedOn,
                                    em.modified AS ModifiedOn
                                FROM escalate_master AS em ");

                // em.user_id holds a comma-separated list of ids. REPLACE removes spaces so "3,
                // 12" becomes "3,12", and FIND_IN_SET('12', '3,12') returns position 2, which is >
                // 0. This matches whole list items only, so 1 does not match inside 12.
                sb.Append("WHERE FIND_IN_SET(@UserId, REPLACE(em.user_id, ' ', '')) > 0 ");
                // The ordering decides which row g.First() picks below: the row with the lowest
                // division_id, then the lowest notification_type, within each parent.
                sb.Append("ORDER BY em.division_id, em.notification_type");

                var queryParams = new
                {
                    UserId = userId.ToString()
                };

                isOpened = OpenConnection();

                var results = _conn.Query<EscalateDBO>(sb.ToString(), queryParams).ToList();

                // Each parent's scalar fields (delay, timestamps) come from its first row, on the
                // assumption that they are shared across the group. Division ids are collected
                // from every row, with nulls removed and duplicates dropped.
                return results
                .GroupBy(e => e.ParentUuid)
                .Select(g => new EscalateDBO
                {
                    ParentUuid = g.Key,
                    UserId = g.First().UserId,
                    DivisionIds = g.Select(e => e.DivisionId)
                              .Where(id => id.HasValue)
                              .Select(id => id.Value)
                              .Distinct()
                              .ToList(),
                    Days = g.First().Days,
                    Hrs = g.First().Hrs,
                    Min = g.First().Min,
                    TotalMins = g.First().TotalMins,
                    CreatedOn = g.First().CreatedOn,
                    ModifiedOn = g.First().ModifiedOn,
                    NotificationTypeIds = g.Select(e => e.NotificationType.ToString())  // distinct NotificationTypes
                                           .Distinct()
                                           .ToList()
                })
                .ToList();


            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads full profile rows, including the stored access and refresh tokens, for the given
        /// ids. The LEFT JOIN to countries keeps users with no country_id, whose CountryCode is
        /// then null. Unknown ids are absent from the result.
        /// </summary>
        public List<UserDBO> GetUserByUserIdList(List<int?> userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT u.id as Id ,
                                    u.photo as Photo,
                                    u.first_name as FirstName,
                                    u.last_name as LastName,
                                    u.display_name as DisplayName,
                                    u.email as Email,
                                    u.country_id as CountryId,
                                    c.phone_code as CountryCode,
                                    u.mobile_number as MobileNumber,
                                    u.anonymous_reporting as AnonymousReporting,
                                    u.role_id as Role,
                                    u.status as Status,
                                    u.city as City,
                                    u.country as Country,
                                    u.address as Address,
                                    u.pincode as Pincode,
                                    u.created as CreatedOn,
                                    u.modified as ModifiedOn,
                                    u.access_token as AccessToken,
                                    u.refresh_token as RefreshToken
                                from users as u
                                left join countries as c on c.id=u.country_id
                                WHERE u.id IN @userId";

                isOpened = OpenConnection();

                var queryParams = new
                {
                    userId
                };

                return _conn.Query<UserDBO>(selectQuery, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one row linking a location to a user and returns the new row's id. The
        /// incidentId argument is stored in incident_location_id.
        /// </summary>
        public int InsertIncidentSites(int incidentId, int userId)
        {
            var isOpened = false;
            try
            {
                const string insertQuery = @"INSERT INTO incident_sites(incident_location_id,user_id)
                                        VALUES(@IncidentId,@UserId);
                                        SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                var queryParams = new
                {
                    IncidentId = incidentId,
                    UserId = userId
                };

                // ExecuteScalar returns an untyped 64-bit value from the database, so it is
                // converted to int.
                return Convert.ToInt32(_conn.ExecuteScalar(insertQuery, queryParams));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one incident_sites row per location id, all for the same user, in a single
        /// multi-row INSERT. Null or empty input returns without opening a connection.
        /// </summary>
        public void BulkInsertIncidentSites(List<int> locationIds, int userId)
        {
            if (locationIds == null || !locationIds.Any())
            {
                return;
            }
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();
                sb.Append("INSERT INTO incident_sites (incident_location_id, user_id) VALUES ");
                var parameters = new DynamicParameters();

                for (int i = 0; i < locationIds.Count; i++)
                {
                    // Numbered parameter names keep each row's values apart. For two ids this
                    // builds "(@IncidentId0, @UserId0),(@IncidentId1, @UserId1)", after the
                    // trailing comma is trimmed.
                    var incidentParam = $"@IncidentId{i}";
                    var userParam = $"@UserId{i}";
                    sb.Append($"({incidentParam}, {userParam}),");

                    parameters.Add(incidentParam, locationIds[i]);
                    parameters.Add(userParam, userId);
                }

                // Removes the comma left after the last tuple, which would otherwise make the SQL
                // invalid.
                var sql = sb.ToString().TrimEnd(',');
                isOpened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the same statement as BulkInsertIncidentSites. Its guard checks only Count, so a
        /// null list throws NullReferenceException here instead of returning.
        /// </summary>
        public void InsertIncidentSitesBulk(List<int> locationIds, int userId)
        {
            if (locationIds.Count == 0)
            {
                return;
            }
            var isOpened = false;
            try
            {
                var sb = new StringBuilder();
                sb.Append("INSERT INTO incident_sites (incident_location_id, user_id) VALUES ");

                var parameters = new DynamicParameters();

                for (int i = 0; i < locationIds.Count; i++)
                {
                    var incidentParam = $"@IncidentId{i}";
                    var userParam = $"@UserId{i}";
                    sb.Append($"({incidentParam}, {userParam}),");

                    parameters.Add(incidentParam, locationIds[i]);
                    parameters.Add(userParam, userId);
                }

                var sql = sb.ToString().TrimEnd(',');
                isOpened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the other users linked to a location. DISTINCT makes a user linked more than
        /// once appear only once, and currentUserId is excluded.
        /// </summary>
        public List<int> GetUsersIdByLocationIdExceptCurrent(int locationId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                StringBuilder selectQuery = new StringBuilder();
                selectQuery.Append(@"SELECT DISTINCT user_id 
                       FROM incident_sites
                       WHERE incident_location_id = @LocationId
                       AND user_id != @CurrentUserId");


                isOpened = OpenConnection();

                var queryParams = new
                {
                    LocationId = locationId,
                    CurrentUserId = currentUserId
                };
                return _conn.Query<int>(selectQuery.ToString(), queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets status for the membership identified by UserId and OrganisationId. Dapper reads
        /// Status, ModifiedOn, UserId and OrganisationId from the passed object's properties, and
        /// the method returns the number of affected rows, so 0 means no membership row was found.
        /// </summary>
        public int UpdateUserOrganisationStatus(UserOrganisationDBO userOrgDetails)
        {
            var isOpened = false;
            try
            {
                // Writes the timestamp onto the caller's object before the update, so the caller
                // also sees the new ModifiedOn afterwards.
                userOrgDetails.ModifiedOn = DateTime.UtcNow;

                const string updateTableQuery = @"UPDATE user_organisation uo
                                        SET uo.status=@Status,
                                            uo.modified_at=@ModifiedOn
                                        WHERE uo.user_id=@UserId AND uo.organisation_id=@OrganisationId";
                isOpened = OpenConnection();

                return _conn.Execute(updateTableQuery, userOrgDetails);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns orgId back when the user has a membership there with status 1 and is_active 1;
        /// otherwise returns null, because FirstOrDefault on int? gives null. A null orgId or
        /// userId never matches in SQL.
        /// </summary>
        public int? CheckUserByOrgIdUserId(int? orgId, int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT organisation_id
								from user_organisation as uo
                                WHERE uo.organisation_id=@orgId and uo.user_id=@userId and uo.status=1 and uo.is_active=1";

                var queryParams = new
                {
                    orgId,
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<int?>(selectQuery, queryParams).FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same check as CheckUserByOrgIdUserId, plus is_portal_user = 1, so non-portal members
        /// return null.
        /// </summary>
        public int? CheckPortalUserByOrgIdUserId(int? orgId, int? userId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT  organisation_id
								from user_organisation as uo
                                WHERE uo.organisation_id=@orgId and uo.user_id=@userId and uo.status=1 and uo.is_portal_user=1 and uo.is_active=1";

                var queryParams = new
                {
                    orgId,
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<int?>(selectQuery, queryParams).FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the raw display_name values, without the mobile-number fallback, so entries
        /// can be null or empty. The results carry no ids, and their order is not tied to userIds.
        /// </summary>
        public List<string> GetUserNames(List<int> userIds)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT display_name
								from users WHERE id IN @userIds";

                var queryParams = new
                {
                    userIds
                };

                isOpened = OpenConnection();

                return _conn.Query<string>(selectQuery, queryParams).ToList();


            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Resolves an active location name within one organisation to its id. The same Status
        /// value is compared against both status and is_active. When no row matches, ExecuteScalar
        /// returns null and Convert.ToInt32 turns it into 0, so 0 means "not found".
        /// </summary>
        public int GetIncidentSitesIdByIncidentSites(string incidentSite, int orgId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT  id 
                                    FROM incident_locations as il
                                WHERE il.location_name=@incidentSite AND
                                      il.status = @Status AND il.is_active = @Status AND
                                      il.organisation_id=@orgId ";

                var queryParams = new
                {
                    incidentSite,
                    Status = RecordStatus.Active,
                    orgId
                };

                isOpened = OpenConnection();

                return Convert.ToInt32(_conn.ExecuteScalar(selectQuery, queryParams));


            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Batch form of GetIncidentLocationIdsByNames: names with no active location are omitted.
        /// The list can therefore be shorter than siteNames, or longer if several locations share a
        /// name, and it is not in input order.
        /// </summary>
        public List<int> GetIncidentLocationIdsByNames(List<string> siteNames, int orgId)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT id FROM incident_locations 
                        WHERE location_name IN @siteNames 
                        AND status = @Status 
                        AND is_active = @Status
                        AND organisation_id = @orgId";

                var queryParams = new
                {
                    siteNames,
                    Status = RecordStatus.Active,
                    orgId
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(selectQuery, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up a division by name alone, with no organisation filter, so the id of the first
        /// matching division in any organisation is returned. Like the location lookup, a missing
        /// name yields 0 through Convert.ToInt32(null).
        /// </summary>
        public int GetDivisionTypeIdByName(string incidentType)
        {
            var isOpened = false;
            try
            {
                const string selectQuery = @"SELECT  id 
                                    FROM organisation_divisions as od
                                WHERE od.division_name=@incidentType
                                    ";

                var queryParams = new
                {
                    incidentType
                };

                isOpened = OpenConnection();

                return Convert.ToInt32(_conn.ExecuteScalar(selectQuery, queryParams));


            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Removes an organisation's data from the database table by table through Dapper, with a few
 * updates mixed in. Each method runs one or a few parameterised SQL statements on the shared _conn
 * connection. There are two kinds of method: lookups that return id lists (incidents, PTW
 * sections, divisions, active user links) and writes keyed by an organisation id or by such a
 * list. This means a caller must fetch ids while their source rows still exist, and several
 * methods that select or subquery through a parent table must run before that parent's own delete,
 * or they match nothing. Each method passes CloseConnection, inside a finally block, the flag it
 * got from OpenConnection, which stays false if OpenConnection was never reached.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        #region things_to_delete

        /// <summary>
        /// Removes PTW job-type/section link rows whose job_type_id is in the list. Dapper expands
        /// the list after IN into one parameter per element, so a list of [4, 9] becomes a two-item
        /// IN. Returns Dapper's affected-row count.
        /// </summary>
        public int DeleteFromPtwJobTypeSectionByOrgId(List<int> jobTypeIds)
        {
            // Starts false so that, if OpenConnection throws, the finally block still calls
            // CloseConnection but with false.
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_job_type_section WHERE job_type_id IN @jobTypeIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    jobTypeIds = jobTypeIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                // Runs whether Execute succeeds or throws, so an opened connection is handed back
                // on both paths.
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Filters on job_type_id rather than on organisation, so only section checks for the
        /// listed job types are removed.
        /// </summary>
        public int DeleteFromPtwSectionChecks(List<int> jobTypeIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_section_checks WHERE job_type_id IN @jobTypeIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    jobTypeIds = jobTypeIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes the organisation's PTW job types directly by organisation_id. Rows in
        /// ptw_job_type_section and ptw_section_checks keyed by job_type_id are not touched here;
        /// the two list-based methods above clear them.
        /// </summary>
        public int DeletePtwJobTypesByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_job_types WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Clears the organisation's PTW preference rows in one statement and returns how many
        /// went.
        /// </summary>
        public int DeleteFromPtwOrganisationPreferencesByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_organisation_preference WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Returns the ids of the organisation's PTW sections in whatever order the database yields
        /// them, since there is no ORDER BY. Call this before DeleteFromPtwSectionsByOrgId, because
        /// after that the select returns an empty list.
        /// </summary>
        public List<int> GetPtwSectionIdsByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"SELECT id FROM ptw_sections WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                // Query<int> maps the single id column of each row to an int, and ToList
                // materialises the rows before the finally block runs.
                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Works on the same table as DeleteFromPtwJobTypeSectionByOrgId but matches section_id, so
        /// it removes links from the section side. A link row that matches both lists is deleted by
        /// whichever method runs first, and the later one no longer counts it.
        /// </summary>
        public int DeleteFromJobTypeSectionByOrgId(List<int> ptwSectionIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_job_type_section WHERE section_id IN @ptwSectionIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    ptwSectionIds = ptwSectionIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes the sections themselves by organisation_id. Any section id list needed for link
        /// cleanup must be read before this runs.
        /// </summary>
        public int DeleteFromPtwSectionsByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_sections WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Runs two statements with one parameter object: first the incidents located at these
        /// sites, then the site rows. This way no incident row is left holding a removed location
        /// id.
        /// </summary>
        public int DeleteFromIncidentLocations(List<int> siteIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incidents WHERE location_id IN @siteIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    siteIds = siteIds
                };

                // This count is overwritten below, so the method returns only the
                // incident_locations count. For example, 12 incidents and 3 locations return 3.
                int rowCount = _conn.Execute(sql, param);

                // Reuses param because this statement also names @siteIds, matched here against
                // incident_locations.id instead of location_id.
                sql = "delete from incident_locations WHERE id in @siteIds";

                rowCount = _conn.Execute(sql, param);
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes every PTW job designation row for the organisation in one statement.
        /// </summary>
        public int DeleteFromPtwUserJobDesignationByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM ptw_user_job_designations WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Reads the organisation's division ids, then deletes escalate_master rows for those
        /// divisions. Because it looks up organisation_divisions, it has to run before
        /// DeleteFromOrganisationDivisions to find anything.
        /// </summary>
        public int DeleteEscalateMasterbyDivisionId(int orgId)
        {
            bool needCloseConnection = false;
            int rowCount = 0;
            try
            {
                var param = new
                {
                    orgId = orgId
                };

                string sql = @"select id from organisation_divisions where organisation_id=@orgId";

                var divisions = _conn.Query<int>(sql, param).ToList();

                // The delete runs only when at least one division was found. Otherwise rowCount
                // stays 0 and is returned as is.
                if (divisions != null && divisions.Count > 0)
                {
                    sql = @"delete from escalate_master WHERE division_id in @divisions";

                    // OpenConnection is reached only on this branch, so on the empty path
                    // needCloseConnection stays false for the finally block.
                    needCloseConnection = OpenConnection();

                    var dParams = new
                    {
                        divisions = divisions
                    };

                    rowCount = _conn.Execute(sql, dParams);
                }
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's divisions. DeleteEscalateMasterbyDivisionId and
        /// GetDivisionIdFromOrgIdInOrganisationDivisions read this table, so they see these
        /// divisions only before this runs.
        /// </summary>
        public int DeleteFromOrganisationDivisions(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from organisation_divisions WHERE organisation_id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes every incident of the organisation by organisation_id. GetIncidentsByOrgId and
        /// DeleteFromIncidentAssets read incidents, so they return ids only while these rows still
        /// exist.
        /// </summary>
        public int DeleteFromIncidents(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incidents WHERE organisation_id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the involved-user rows for the listed incidents.
        /// </summary>
        public int DeleteFromIncidentUsersInvolved(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incident_users_involved WHERE incident_id IN @incidentIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Despite its name, this filters activities by incident id and runs the same statement as
        /// DeleteFromActivitiesByIncidentIds.
        /// </summary>
        public int DeleteFromActivitiesByOrgId(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM activities WHERE incident_id IN @incidentIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes activities tied to the listed incidents. Activities matched only by
        /// organisation_id are left to DeleteFromActivities.
        /// </summary>
        public int DeleteFromActivitiesByIncidentIds(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM activities WHERE incident_id IN @incidentIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Matches the incident's own id, not location_id, so the list is expected to hold incident
        /// ids.
        /// </summary>
        public int DeleteIncidentByLocationIds(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incidents WHERE id IN @incidentIds;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Returns every incident id of the organisation, with no ORDER BY. The list matches the
        /// parameter of the incident-keyed deletes (history, duplicates, users involved, escalate
        /// cron, sync history, activities), so read it before DeleteFromIncidents.
        /// </summary>
        public List<int> GetIncidentsByOrgId(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"SELECT id FROM incidents WHERE organisation_id = @orgId;";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes all of the organisation's user links, active or not.
        /// GetUserIdFromOrgIdInUserOrganisation returns nothing for this organisation after this
        /// runs.
        /// </summary>
        public int DeleteFromUserOrganisation(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from user_organisation
                                 WHERE organisation_id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Returns only users with an active link (is_active=1), so users whose link is inactive
        /// are left out. With no DISTINCT, a user holding two active rows for the organisation
        /// appears twice.
        /// </summary>
        public List<int> GetUserIdFromOrgIdInUserOrganisation(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"SELECT user_id
                                 FROM user_organisation
                                 WHERE organisation_id=@orgId  AND is_active=1";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Looks up the organisation's incident location ids, then deletes incident_sites rows that
        /// point at them, returning 0 when there are none. It reads incident_locations, so it must
        /// run before DeleteFromIncidentLocations removes those rows.
        /// </summary>
        public int DeleteFromIncidentSites(int orgId)
        {
            bool needCloseConnection = false;
            int rowCount = 0;

            try
            {
                string sql = @"SELECT id from incident_locations WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                List<int> ids = _conn.Query<int>(sql, param).ToList();

                // The delete runs only when at least one location id came back. Otherwise the
                // method returns the initial 0.
                if (ids != null && ids.Count > 0)
                {
                    sql = @"DELETE FROM incident_sites
                                 WHERE incident_location_id IN @locationIds";

                    // The |= keeps the flag true if the first OpenConnection returned true, even
                    // when this second call returns false (true | false = true). That way the
                    // finally block still receives true.
                    needCloseConnection |= OpenConnection();

                    var deleteParam = new
                    {
                        locationIds = ids
                    };

                    rowCount = _conn.Execute(sql, deleteParam);
                }
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes only rows whose user is in userIds and whose division is in divisionIds. For
        /// example, users [1, 2] with divisions [10] remove the pairs (1,10) and (2,10) but not
        /// (1,11).
        /// </summary>
        public int DeleteFromDivisionFieldStaff(List<int> userIds, List<int> divisionIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM division_field_staff
                                 WHERE user_id IN @userIds and division_id IN @divisionIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    userIds = userIds,
                    divisionIds = divisionIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes all device rows of one user. The caller repeats this per user id.
        /// </summary>
        public int DeleteFromUserDevices(int userId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM user_devices WHERE user_id = @userId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    userId = userId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Hard-deletes the user row by id, unlike DeleteFromUsersByUserId, which keeps the row.
        /// </summary>
        public int DeleteFromUsers(int userId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE from users WHERE id = @userId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    userId = userId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Despite its name, this keeps the user row. It sets status to 0 and nulls the mobile
        /// number, email and user_uid, so the id still exists for any rows that reference it.
        /// Returns the affected-row count, which is 0 if the id does not exist.
        /// </summary>
        public int DeleteFromUsersByUserId(int userId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"UPDATE users 
                                    SET status = @Status,
                                        mobile_number = NULL,
                                        email = NULL,
                                        user_uid = NULL
                                    WHERE id = @UserId;";

                needCloseConnection = OpenConnection();

                // Status is fixed at 0 here rather than passed in by the caller.
                var param = new
                {
                    UserId = userId,
                    Status = 0
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Stamps last_login_at with the UTC time at the moment of the call. The nullable orgId is
        /// passed to the query unchanged.
        /// </summary>
        public int UpdateOrganisationLastLoginAt(int? orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"UPDATE organisations 
                                    SET last_login_at = @lastLoginAt
                                    WHERE id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId,
                    lastLoginAt = DateTime.UtcNow
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes the activity types used by the organisation's activities, found through a
        /// subquery on activities.organisation_id. It must run before DeleteFromActivities, because
        /// once those activities are gone the subquery is empty and nothing is deleted.
        /// </summary>
        public int DeleteFromActivityTypes(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM activity_types
                                 WHERE id IN (SELECT activity_type FROM activities WHERE organisation_id = @orgId)";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's activities by organisation_id. Activities reached only
        /// through incident ids are handled by the list-based methods.
        /// </summary>
        public int DeleteFromActivities(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM activities
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's appointment settings in one statement.
        /// </summary>
        public int DeleteFromAppointmentSettings(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM appointment_settings
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's appointments in one statement.
        /// </summary>
        public int DeleteFromAppointments(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM appointments
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes history rows for the listed incidents. Use the incident id list read before
        /// DeleteFromIncidents.
        /// </summary>
        public int DeleteFromIncidentHistory(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incident_history
                                 WHERE incident_id IN @incidentIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes duplicate-incident rows whose incident_id is in the list.
        /// </summary>
        public int DeleteFromDuplicateIncidents(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM duplicate_incidents
                                 WHERE incident_id IN @incidentIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes all invoices of the organisation and returns how many there were.
        /// </summary>
        public int DeleteFromInvoices(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM invoices
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                int rowCount = _conn.Execute(sql, param);
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Returns nothing, so neither delete count reaches the caller. It reads the organisation's
        /// notification ids, deletes the per-user rows for them, and then deletes the notifications
        /// themselves.
        /// </summary>
        public void DeleteFromNotifications(int orgId)
        {
            bool needCloseConnection = false;
            try
            {
                string sql = @"SELECT id from notifications where organisation_id=@orgId";
                var param = new
                {
                    orgId = orgId
                };

                needCloseConnection = OpenConnection();
                // The ids must be read while the notifications still exist, because
                // user_notifications is matched by notification_id, not by organisation.
                var ids = _conn.Query<int>(sql, param).ToList();

                // With no notifications found, both deletes are skipped, since there is nothing
                // for either to remove.
                if (ids != null && ids.Any())
                {
                    sql = @"DELETE FROM user_notifications WHERE notification_id IN @notificationIds;";
                    var dParams = new
                    {
                        notificationIds = ids
                    };

                    _conn.Execute(sql, dParams);
                    // Runs after the user_notifications delete so that no user_notifications row
                    // is left naming a removed notification. It reuses param, so it matches by
                    // organisation_id rather than by the id list.
                    sql = @"DELETE FROM notifications WHERE organisation_id = @orgId;";
                    _conn.Execute(sql, param);
                }
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation-level field staff rows. Division-level rows are cleared by
        /// DeleteFromDivisionFieldStaff.
        /// </summary>
        public int DeleteFromOrganisationFieldStaff(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM organisation_field_staff
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's settings rows in one statement.
        /// </summary>
        public int DeleteFromOrganisationSettings(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM organisation_settings
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation row by its own id. The other methods here match organisation_id
        /// values, not this row, so they can still run after it is gone.
        /// </summary>
        public int DeleteFromOrganisations(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from organisations WHERE id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's renewal reminders and returns the count.
        /// </summary>
        public int DeleteFromRenewalReminders(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM renewal_reminders
                                 WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                int rowCount = _conn.Execute(sql, param);
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes escalate_cron rows whose incident_id is in the list.
        /// </summary>
        public int DeleteFromEscalateCron(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM escalate_cron
                                 WHERE incident_id IN @incidentIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Runs the same lookup as the first query of DeleteEscalateMasterbyDivisionId but returns
        /// the list. Its type matches DeleteFromChecklistResponses, DeleteFromChecklists and
        /// DeleteFromDivisionFieldStaff, so read it before DeleteFromOrganisationDivisions.
        /// </summary>
        public List<int> GetDivisionIdFromOrgIdInOrganisationDivisions(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"SELECT id
                                 FROM organisation_divisions
                                 WHERE organisation_id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Finds the checklists in the given divisions and deletes their responses, returning 0
        /// when no checklist matches. It reads checklists, so it must run before
        /// DeleteFromChecklists removes them.
        /// </summary>
        public int DeleteFromChecklistResponses(List<int> divisionIds)
        {
            bool needCloseConnection = false;
            int rowCount = 0;

            try
            {
                string sql = @"SELECT id 
                                 FROM checklists 
                                  WHERE division_id IN @divisionIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    divisionIds = divisionIds
                };

                List<int> ids = _conn.Query<int>(sql, param).ToList();

                if (ids != null && ids.Count > 0)
                {
                    sql = @"DELETE FROM checklist_reponses
                                 WHERE checklist_id IN @checklistIds";

                    // Same |= pattern as in DeleteFromIncidentSites: a true flag from the first
                    // OpenConnection is never cleared by a false from the second.
                    needCloseConnection |= OpenConnection();

                    var deleteParam = new
                    {
                        checklistIds = ids
                    };

                    rowCount = _conn.Execute(sql, deleteParam);
                }
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the checklists in the given divisions. Their responses should already be gone
        /// through DeleteFromChecklistResponses.
        /// </summary>
        public int DeleteFromChecklists(List<int> divisionIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from checklists WHERE division_id IN @divisionIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    divisionIds = divisionIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Deletes the maintenance logs first, through a subquery on asset_maintenance, and then
        /// the maintenance rows. In the reverse order the subquery would be empty and the logs
        /// would stay.
        /// </summary>
        public int DeleteAssetMaintenanceAndLogs(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string assetMaintenanceLogsSql = @"DELETE FROM asset_maintenance_logs WHERE asset_maintenance_id IN (SELECT id FROM asset_maintenance WHERE organisation_id = @orgId)";
                string assetMaintenanceSql = @"DELETE FROM asset_maintenance WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                int rowCount = _conn.Execute(assetMaintenanceLogsSql, param);
                // Adds the second count to the first and returns the sum. For example, 5 logs plus
                // 2 maintenance rows return 7.
                return rowCount += _conn.Execute(assetMaintenanceSql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's assets by organisation_id.
        /// </summary>
        public int DeleteFromAssets(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from assets WHERE organisation_id = @orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Reads the organisation's incident ids itself rather than taking a list, then deletes
        /// their incident_assets rows. It must run before DeleteFromIncidents, or the select finds
        /// nothing and it returns 0.
        /// </summary>
        public int DeleteFromIncidentAssets(int orgId)
        {
            bool needCloseConnection = false;
            int rowCount = 0;

            try
            {
                string sql = @"SELECT id from incidents where organisation_id=@orgId;";
                var param = new
                {
                    orgId = orgId
                };

                List<int> ids = _conn.Query<int>(sql, param).ToList();

                if (ids != null && ids.Count > 0)
                {
                    sql = @"delete from incident_assets WHERE incident_id IN @incidentIds";

                    // As in DeleteEscalateMasterbyDivisionId, OpenConnection is reached only when
                    // ids were found, so the empty path passes false to CloseConnection.
                    needCloseConnection = OpenConnection();

                    var dParams = new
                    {
                        incidentIds = ids
                    };

                    rowCount = _conn.Execute(sql, dParams);
                }
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes sync history rows for the listed incidents.
        /// </summary>
        public int DeleteFromIncidentsSyncHistory(List<int> incidentIds)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"DELETE FROM incidents_sync_history
                                 WHERE incident_id IN @incidentIds";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    incidentIds = incidentIds
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Reads the organisation's integration ids and deletes their settings, returning 0 when
        /// there are none. It must run before DeleteFromIntegrations, which removes the rows this
        /// select depends on.
        /// </summary>
        public int DeleteFromIntegrationSettings(int orgId)
        {
            bool needCloseConnection = false;
            int rowCount = 0;

            try
            {
                string sql = @"SELECT id from integrations WHERE organisation_id=@orgId;";
                var param = new
                {
                    orgId = orgId
                };

                List<int> ids = _conn.Query<int>(sql, param).ToList();

                if (ids != null && ids.Count > 0)
                {
                    sql = @"DELETE FROM integration_settings
                                 WHERE integration_id IN @integrationIds";

                    needCloseConnection = OpenConnection();

                    var deleteParam = new
                    {
                        integrationIds = ids
                    };

                    rowCount = _conn.Execute(sql, deleteParam);
                }
                return rowCount;
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }

        /// <summary>
        /// Removes the organisation's integrations. Their settings should already be gone through
        /// DeleteFromIntegrationSettings.
        /// </summary>
        public int DeleteFromIntegrations(int orgId)
        {
            bool needCloseConnection = false;

            try
            {
                string sql = @"delete from integrations WHERE organisation_id=@orgId";

                needCloseConnection = OpenConnection();

                var param = new
                {
                    orgId = orgId
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(needCloseConnection);
            }
        }
        #endregion
    }
}

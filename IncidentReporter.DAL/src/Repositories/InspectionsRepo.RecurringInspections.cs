/*
 * Reads and writes recurring-inspection data on a MySQL connection through Dapper. It finds
 * inspections whose next due date falls on today or on an offset from today; that date is
 * created_on plus one interval for the row's frequency. Other methods copy such an inspection into
 * a new Draft row with its check row and flag the source row, and there are lookups for status
 * ids, assignee names, notification recipients, short codes and per-site counts. Most methods call
 * OpenConnection on the shared _conn inside try and pass the result to CloseConnection in finally.
 * The auto_inspection_created column ties the pieces together: two of the due queries skip rows
 * where it is 1, CreateNextInspectionAsync copies only rows where it is 0, and
 * UpdateParentInspectionFlag sets it to 1.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {
        /// <summary>
        /// Returns the organisation's active inspections that sit under an active type and an
        /// active site, have one of the given statuses, are not yet flagged
        /// auto_inspection_created, and are due today. The due date is always created_on plus one
        /// frequency interval, not a date that rolls forward. So a Weekly inspection created seven
        /// days ago is returned today and not again the following week.
        /// </summary>
        public async Task<List<InspectionDueTodayResponseDto>> GetInspectionsDueTodayAsync(int organisationId, List<int> inspectionStatusIds)
        {
            // isOpened keeps what OpenConnection returned and is handed to CloseConnection in
            // finally. It stays false if an exception is thrown before or during the open.
            bool isOpened = false;

            try
            {
                // The CASE maps each known frequency to an interval added to created_on. Any other
                // frequency gives NULL, and DATE(NULL) = CURDATE() is never true, so such rows
                // drop out. HAVING is used because MySQL lets it refer to the NextDueDate alias,
                // which WHERE cannot.
                var queryBuilder = new StringBuilder();

                // base query
                queryBuilder.Append(
                    @"SELECT
                            i.id AS InspectionId,
                            i.uid AS InspectionUid,
                            i.organisation_id AS OrganisationId,
                            i.inspection_type_id AS InspectionTypeId,
                            i.name AS InspectionName,
                            it.inspection_type AS InspectionTypeName,
                            s.location_name AS SiteName,
                            i.site_id AS SiteId,
                            i.frequency AS Frequency,
                            i.company_id AS CompanyId,
                            i.location AS Location,

                            CASE
                                WHEN i.frequency = 'Daily' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 DAY)
                                WHEN i.frequency = 'Weekly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 7 DAY)
                                WHEN i.frequency = 'Monthly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 MONTH)
                                WHEN i.frequency = 'Quarterly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 3 MONTH)
                                WHEN i.frequency = 'HalfYearly'
                                    THEN DATE_ADD(i.created_on, INTERVAL 6 MONTH)
                                WHEN i.frequency = 'Yearly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 YEAR)
                            END AS NextDueDate,

                            i.created_by AS CreatedByUserId,
                            i.last_inspected_by_id AS LastInspectedByUserId

                       FROM inspections i
                       JOIN inspection_types it ON i.inspection_type_id = it.id
                       JOIN incident_locations s ON i.site_id = s.id

                       WHERE i.status = @Status
                         AND it.status = @Status
                         AND s.status = @Status
                         AND s.is_active = @Status
                         AND i.organisation_id = @OrganisationId
                         AND i.inspection_status_id IN @InspectionStatusIds
                         AND auto_inspection_created = 0
                       HAVING DATE(NextDueDate) = CURDATE();"
                );

                // Status is the integer value of RecordStatus.Active and is reused for i.status,
                // it.status, s.status and s.is_active, so a site's is_active must hold that same
                // number for the site to qualify. Dapper expands InspectionStatusIds into one
                // parameter per element for the IN clause.
                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    InspectionStatusIds = inspectionStatusIds
                };

                // Execute query
                isOpened = OpenConnection();
                // Dapper fills each DTO by matching the AS aliases in the SQL to property names,
                // so renaming an alias drops that value.
                var result = await _conn.QueryAsync<InspectionDueTodayResponseDto>(queryBuilder.ToString(), parameters);

                // QueryAsync buffers rows by default, so the list is complete before finally
                // closes the connection.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns ids of the organisation's active statuses whose past_tense_name is neither
        /// Rejected nor Draft. Only past_tense_name is tested, not name. An organisation with no
        /// such rows gives an empty list.
        /// </summary>
        public async Task<List<int>> GetInspectionStatusIdsForCompletedFlowAsync(int organisationId)
        {
            bool isOpened = false;

            try
            {
                // open connection
                isOpened = OpenConnection();

                // get inspection statuses for the complete flow from organization inspection statuses table
                var result = await _conn
                    .QueryAsync<int>(@"
                    SELECT id
                    FROM inspection_statuses
                    WHERE organisation_id = @OrganisationId
                        AND status = @Status
                        AND past_tense_name NOT IN
                            ('Rejected', 'Draft');",
                        new { 
                            OrganisationId = organisationId,
                            Status = (int)RecordStatus.Active
                        });

                return result.ToList();
            }
            finally
            {
                // close connection
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the active signature-department rows of one inspection. Because inspection_id is
        /// fixed by the filter, the ORDER BY in effect sorts by signature_check_id, which gives
        /// callers a stable order of checks.
        /// </summary>
        public async Task<List<InspectionSignatureDepartmentDBO>> GetInspectionSignatureDepartmentsByInspectionId(int inspectionId)
        {
            bool isOpened = false;

            try
            {
                // Holds the Dapper parameters, not SQL text.
                var query = new
                {
                    InspectionId = inspectionId,
                    Status = (int)RecordStatus.Active
                };

                // Open the database connection
                isOpened = OpenConnection();

                // Execute the query to fetch all inspection signature departments associated with the given inspection ID
                var inspectionSignatureDepartments = await _conn.QueryAsync<InspectionSignatureDepartmentDBO>(
                    @"SELECT
                        id                  AS Id,
                        inspection_id       AS InspectionId,
                        signature_check_id  AS SignatureCheckId,
                        mimeto_role_id         AS MimetoRoleId,
                        assigned_to_user_id AS AssignedToUserId,
                        is_signed           AS IsSigned
                    FROM inspection_signature_departments
                    WHERE status = @Status
                      AND inspection_id = @InspectionId
                    ORDER BY inspection_id, signature_check_id;",
                    query
                ).ConfigureAwait(false);

                // Convert the result to a list and return it
                return inspectionSignatureDepartments.ToList();
            }
            finally
            {
                // Ensure the connection is closed
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Method to get the comma seperated user names based on inspection assigned to names
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="inspectionId"></param>
        /// <returns></returns>
        public async Task<string> GetInspectionAssignedToNames(int orgId, int inspectionId)
        {
            bool isOpened = false;

            try
            {
                // GROUP_CONCAT folds the display names of all active assignees of the inspection
                // into one string, sorted and joined by a comma and a space; names B and A come
                // back as 'A, B'. With no matching rows the aggregate is NULL, so the method
                // returns null. MySQL's group_concat_max_len setting caps the length of the
                // string.
                string query = @"
                                SELECT GROUP_CONCAT(u2.display_name 
                                ORDER BY u2.display_name SEPARATOR ', ') 
                                AS AssignedToUsersString
                                FROM inspection_assignees iaa 
                                JOIN users u2 ON u2.id = iaa.assigned_to 
                                WHERE iaa.status = @Status AND      
                                iaa.inspection_id = @InspectionId;
                ";

                var parameters = new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // The aggregate query always yields one row, and its single column is read as the
                // string.
                return await _conn.QueryFirstOrDefaultAsync<string>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the notification role IDs for a specific inspection type.
        /// </summary>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <returns>A collection of role IDs associated with the inspection type's notifications.</returns>
        public async Task<List<int>> GetInspectionTypeNotificationRoleIds(int inspectionTypeId)
        {
            // Each row of inspection_type_notification_role_ids holds one role id in role_ids.
            // QueryAsync<int> reads that first column, giving one list element per active row, and
            // an empty list when the type has none.
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    InspectionTypeId = inspectionTypeId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT  
                                role_ids AS RoleIds
                                FROM inspection_type_notification_role_ids
                                WHERE inspection_type_id = @InspectionTypeId AND
                                      status = @Status";

                isOpened = OpenConnection();

                // Rows are not ordered, so the list order is whatever MySQL returns.
                var roleIds = await _conn.QueryAsync<int>(query, parameters);

                return roleIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the notification user IDs for a specific inspection type.
        /// </summary>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <returns>A collection of user IDs associated with the inspection type's notifications.</returns>
        public async Task<List<int>> GetInspectionTypeNotificationUserIds(int inspectionTypeId)
        {
            // Same shape as the role lookup: one user id per active row in user_ids, and an empty
            // list when the type has none.
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    InspectionTypeId = inspectionTypeId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT  
                                user_ids AS UserIds
                                FROM inspection_type_notification_user_ids
                                WHERE inspection_type_id = @InspectionTypeId AND
                                      status = @Status";

                isOpened = OpenConnection();

                var userIds = await _conn.QueryAsync<int>(query, parameters);

                return userIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a list of role IDs into the notification table for an inspection type using a transaction.
        /// </summary>
        /// <param name="roleIds">The list of role IDs to insert.</param>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <param name="orgId">The ID of the organization.</param>
        /// <param name="transaction">The MySQL transaction object.</param>
        public async Task InsertInspectionTypeNotificationRoleIds(List<int> roleIds, int inspectionTypeId, int orgId, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                // Create a collection of parameter objects for each role ID
                var parameters = roleIds.Select(roleId => new
                {
                    OrgId = orgId,
                    InspectionTypeId = inspectionTypeId,
                    RoleIds = roleId
                });

                // The transaction belongs to the caller; this method neither commits nor rolls it
                // back.
                isOpened = OpenConnection();

                // Given an enumerable of parameter objects, Dapper runs the INSERT once per
                // element inside the passed transaction. Three role ids write three rows, and an
                // empty list writes none. The rows are final only once the caller commits.
                await _conn.ExecuteAsync(@"INSERT INTO inspection_type_notification_role_ids 
                               (organisation_id, inspection_type_id, role_ids) VALUES
                               (@OrgId, @InspectionTypeId, @RoleIds)",
                 parameters, transaction: transaction)
                            .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a list of user IDs into the notification table for an inspection type using a transaction.
        /// </summary>
        /// <param name="userIds">The list of user IDs to insert.</param>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <param name="orgId">The ID of the organization.</param>
        /// <param name="transaction">The MySQL transaction object.</param>
        public async Task InsertInspectionTypeNotificationUserIds(List<int> userIds, int inspectionTypeId, int orgId, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                // Create a collection of parameter objects for each user ID
                var parameters = userIds.Select(userId => new
                {
                    OrgId = orgId,
                    InspectionTypeId = inspectionTypeId,
                    UserIds = userId
                });

                // The transaction is the caller's and is left open here.
                isOpened = OpenConnection();

                // Dapper runs the INSERT once for each user id, all inside the caller's
                // transaction. An empty list executes nothing.
                await _conn.ExecuteAsync(@"INSERT INTO inspection_type_notification_user_ids 
                               (organisation_id, inspection_type_id, user_ids) VALUES
                               (@OrgId, @InspectionTypeId, @UserIds)",
                 parameters, transaction: transaction)
                            .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes notification role IDs for a specific inspection type and organization using a transaction.
        /// </summary>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <param name="orgId">The ID of the organization.</param>
        /// <param name="transaction">The MySQL transaction object.</param>
        public async Task DeleteInspectionTypeNotificationRoleIds(int inspectionTypeId, int orgId, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    InspectionTypeId = inspectionTypeId,
                    OrgId = orgId
                };

                // Removes every row for this type within the organisation, whatever its status,
                // inside the caller's transaction, so a later insert in the same transaction
                // starts from an empty set. OpenConnection is not called here, so isOpened stays
                // false when it reaches CloseConnection.
                await _conn.ExecuteAsync(@"DELETE FROM inspection_type_notification_role_ids 
                     WHERE inspection_type_id = @InspectionTypeId and organisation_id = @OrgId",
                 parameters, transaction: transaction)
                            .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes notification user IDs for a specific inspection type and organization using a transaction.
        /// </summary>
        /// <param name="inspectionTypeId">The ID of the inspection type.</param>
        /// <param name="orgId">The ID of the organization.</param>
        /// <param name="transaction">The MySQL transaction object.</param>
        public async Task DeleteInspectionTypeNotificationUserIds(int inspectionTypeId, int orgId, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    InspectionTypeId = inspectionTypeId,
                    OrgId = orgId
                };

                // Removes every user-id row for this type and organisation, whatever its status,
                // inside the caller's transaction. isOpened is never set here, so CloseConnection
                // receives false.
                await _conn.ExecuteAsync(@"DELETE FROM inspection_type_notification_user_ids 
                     WHERE inspection_type_id = @InspectionTypeId and organisation_id = @OrgId",
                 parameters, transaction: transaction)
                            .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get inspection count for a single organisation by date range
        /// </summary>
        public async Task<List<InspectionCountDTO>> GetInspectionCountByOrgAndDateRange(int orgId, DateTime startDate, DateTime endDate)
        {
            bool isOpened = false;

            try
            {
                // Counts active rows of inspections_v2 per site and per calendar day of
                // created_on. Days and sites with no rows are absent rather than listed as zero.
                // The upper bound adds a day to EndDate and takes off one second, so an EndDate at
                // midnight becomes 23:59:59 of that same day and the whole end day is included. An
                // EndDate that carries a time of day moves the cut-off to one second before that
                // time on the next day.
                var query = @"
                            SELECT 
                                site_id AS SiteId,
                                DATE(created_on) AS InspectionDate,
                                COUNT(*) AS Count
                            FROM inspections_v2
                            WHERE organisation_id = @OrgId
                              AND status = @Status
                              AND created_on BETWEEN @StartDate 
                                                  AND DATE_ADD(@EndDate, INTERVAL 1 DAY) - INTERVAL 1 SECOND
                            GROUP BY site_id, DATE(created_on);";

                // StartDate is used as given, so any time part it carries is the exact lower bound
                // of BETWEEN.
                var parameters = new
                {
                    OrgId = orgId,
                    StartDate = startDate,
                    EndDate = endDate,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<InspectionCountDTO>(query, parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns active inspections whose first due date, created_on plus one frequency interval,
        /// lies daysBeforeReminder days after today. With the default 0 that is today; with 3 it is
        /// three days ahead. Unlike the other due queries there is no auto_inspection_created
        /// filter, so rows already flagged are returned too.
        /// </summary>
        public async Task<List<InspectionDueTodayResponseDto>> GetCreationInspectionsDueAsync(int organisationId , int daysBeforeReminder = 0 , List<int> allowedStatusIds = null)
        {
            bool isOpened = false;

            try
            {
                // Uses the same due-date CASE as GetInspectionsDueTodayAsync. The base SQL ends
                // without a semicolon because the optional status clause and the HAVING are
                // appended to it below.
                var queryBuilder = new StringBuilder();

                // base query
                queryBuilder.Append(
                    @"SELECT
                            i.id AS InspectionId,
                            i.uid AS InspectionUid,
                            i.organisation_id AS OrganisationId,
                            i.name AS InspectionName,
                            it.inspection_type AS InspectionTypeName,
                            s.location_name AS SiteName,
                            i.frequency AS Frequency,
                            i.inspection_type_id as InspectionTypeId,
                            i.inspection_status_id AS InspectionStatusId,

                            CASE
                                WHEN i.frequency = 'Daily' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 DAY)
                                WHEN i.frequency = 'Weekly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 7 DAY)
                                WHEN i.frequency = 'Monthly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 MONTH)
                                WHEN i.frequency = 'Quarterly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 3 MONTH)
                                WHEN i.frequency = 'HalfYearly'
                                    THEN DATE_ADD(i.created_on, INTERVAL 6 MONTH)
                                WHEN i.frequency = 'Yearly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 YEAR)
                            END AS NextDueDate,

                            i.created_by AS CreatedByUserId,
                            i.last_inspected_by_id AS LastInspectedByUserId

                       FROM inspections i
                       JOIN inspection_types it ON i.inspection_type_id = it.id
                       JOIN incident_locations s ON i.site_id = s.id

                       WHERE i.status = @Status
                         AND it.status = @Status
                         AND s.status = @Status
                         AND s.is_active = @Status
                         AND i.organisation_id = @OrganisationId"
                );

                // add inspection status filter if provided
                if (allowedStatusIds != null && allowedStatusIds.Any())
                {
                    // Appended only for a non-null, non-empty list. With no status ids the clause
                    // is left out, so every inspection status qualifies.
                    queryBuilder.Append(" AND i.inspection_status_id IN @AllowedStatusIds");
                }

                 // The HAVING has to come after any status clause, so it is appended last. The
                 // leading space keeps it apart from the previous fragment.
                 queryBuilder.Append(" HAVING DATE(NextDueDate) = DATE_ADD(CURDATE(), INTERVAL @DaysBeforeReminder DAY);");

                // AllowedStatusIds uses the same non-empty test as the clause above. When the
                // clause is skipped, the value is null and the SQL never refers to it.
                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    DaysBeforeReminder = daysBeforeReminder,
                    AllowedStatusIds = (allowedStatusIds != null && allowedStatusIds.Any())
                        ? allowedStatusIds
                        : null
                };

                // Execute query
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<InspectionDueTodayResponseDto>(queryBuilder.ToString(), parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds unflagged active inspections whose first due date was
        /// daysBeforeAutoInspectionCreation days before today; with 0 that is today, and with 2 it
        /// is two days ago. Department, asset and status names come through LEFT JOINs, so a
        /// missing department, asset or status leaves that field null without dropping the row. The
        /// status join also requires the status to belong to the inspection's organisation.
        /// </summary>
        public async Task<List<InspectionDueTodayResponseDto>> GetNewInspectionsDueCreationAsync(int organisationId, int daysBeforeAutoInspectionCreation, List<int> allowedStatusIds = null)
        {
            bool isOpened = false;

            try
            {
                // The base WHERE is left open so the optional status filter and the HAVING can be
                // appended.
                var queryBuilder = new StringBuilder();

                // base query
                queryBuilder.Append(
                    @"SELECT
                            i.id AS InspectionId,
                            i.uid AS InspectionUid,
                            i.organisation_id AS OrganisationId,
                            i.name AS InspectionName,
                            it.inspection_type AS InspectionTypeName,
                            s.location_name AS SiteName,
                            i.site_id as SiteId,
                            i.frequency AS Frequency,
                            i.inspection_type_id as InspectionTypeId,
                            i.inspection_status_id AS InspectionStatusId,
                            d.name as DepartmentName,
                            a.name as AssetName,
                            sts.past_tense_name as InspectionStatusName,

                            CASE
                                WHEN i.frequency = 'Daily' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 DAY)
                                WHEN i.frequency = 'Weekly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 7 DAY)
                                WHEN i.frequency = 'Monthly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 MONTH)
                                WHEN i.frequency = 'Quarterly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 3 MONTH)
                                WHEN i.frequency = 'HalfYearly'
                                    THEN DATE_ADD(i.created_on, INTERVAL 6 MONTH)
                                WHEN i.frequency = 'Yearly' 
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 YEAR)
                            END AS NextDueDate,

                            i.created_by AS CreatedByUserId,
                            i.last_inspected_by_id AS LastInspectedByUserId

                       FROM inspections i
                       JOIN inspection_types it ON i.inspection_type_id = it.id
                       JOIN incident_locations s ON i.site_id = s.id
                       LEFT JOIN departments d ON i.department_id = d.id
                       LEFT JOIN assets a ON a.id = i.asset_id
                       LEFT JOIN inspection_statuses sts ON sts.id = i.inspection_status_id AND
                       sts.organisation_id = i.organisation_id

                       WHERE i.status = @Status
                         AND it.status = @Status
                         AND s.status = @Status
                         AND s.is_active = @Status
                         AND i.organisation_id = @OrganisationId
                         AND i.auto_inspection_created = 0"
                );

                // add inspection status filter if provided
                if (allowedStatusIds != null && allowedStatusIds.Any())
                {
                    // Added only when status ids are given; otherwise all statuses pass.
                    queryBuilder.Append(" AND i.inspection_status_id IN @AllowedStatusIds");
                }

                // DATE_SUB looks back where GetCreationInspectionsDueAsync's DATE_ADD looks ahead.
                // An offset of 2 matches a NextDueDate two days before CURDATE().
                queryBuilder.Append(" HAVING DATE(NextDueDate) = DATE_SUB(CURDATE(), INTERVAL @DaysBeforeAutoInspectionCreation DAY);");

                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    DaysBeforeAutoInspectionCreation = daysBeforeAutoInspectionCreation,
                    AllowedStatusIds = (allowedStatusIds != null && allowedStatusIds.Any())
                        ? allowedStatusIds
                        : null
                };

                // Execute query
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<InspectionDueTodayResponseDto>(queryBuilder.ToString(), parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Copies one inspection row into a new row with the given uid and status id, then returns
        /// the new id read through LAST_INSERT_ID() in the same batch. The source is copied only
        /// while its auto_inspection_created is 0, and the copy also starts at 0, so the due
        /// queries can later pick the copy up too. created_on and modified_on become NOW() and
        /// save_status becomes 'Draft'. due_date is NOW() plus one frequency interval, so a Monthly
        /// source copied now is due a month from now; an unknown frequency gives NULL.
        /// </summary>
        public async Task<int> CreateNextInspectionAsync(int inspectionId, string Uid, int statusId)
        {
            bool isOpened = false;

            try
            {
                var parameterInspection = new
                {
                    inspectionId = inspectionId,
                    Uid = Uid,
                    StatusId = statusId
                };

                isOpened = OpenConnection();
             
                // Execute the insert query
                int newInspectionId = await _conn.ExecuteScalarAsync<int>(
                      @"
                    INSERT INTO inspections (
                        name,
                        uid,
                        inspection_type_id,
                        organisation_id,
                        company_id,
                        location,
                        site_id,
                        department_id,
                        asset_id,
                        non_telmevo_assets,
                        inspection_status_id,
                        created_on,
                        modified_on,
                        created_by,
                        modified_by,
                        status,
                        due_date,
                        save_status,
                        asset_type_id,
                        frequency,
                        last_inspected_by_id,
                        area_id,
                        process_id,
                        auto_inspection_created
                    )
                    SELECT
                        name,
                        @Uid,
                        inspection_type_id,
                        organisation_id,
                        company_id,
                        location,
                        site_id,
                        department_id,
                        asset_id,
                        non_telmevo_assets,
                        @StatusId,
                        NOW(),
                        NOW(),
                        created_by,
                        modified_by,
                        status,
                        CASE 
                            WHEN frequency = 'Daily' 
                                            THEN DATE_ADD(NOW(), INTERVAL 1 DAY)
                                        WHEN frequency = 'Weekly' 
                                            THEN DATE_ADD(NOW(), INTERVAL 7 DAY)
                                        WHEN frequency = 'Monthly' 
                                            THEN DATE_ADD(NOW(), INTERVAL 1 MONTH)
                                        WHEN frequency = 'Quarterly' 
                                            THEN DATE_ADD(NOW(), INTERVAL 3 MONTH)
                                        WHEN frequency = 'HalfYearly'
                                            THEN DATE_ADD(NOW(), INTERVAL 6 MONTH)
                                        WHEN frequency = 'Yearly' 
                                            THEN DATE_ADD(NOW(), INTERVAL 1 YEAR)
                            ELSE NULL
                        END,
                        'Draft',
                        asset_type_id,
                        frequency,
                        last_inspected_by_id,
                        area_id,
                        process_id,
                        0
                    FROM inspections
                    WHERE id = @InspectionId
                      AND auto_inspection_created = 0;

                    SELECT LAST_INSERT_ID() AS NewId;",
                          parameterInspection);

                // ExecuteScalarAsync returns the first column of the first row the batch yields.
                // The INSERT yields no rows, so the value comes from the SELECT LAST_INSERT_ID(),
                // run on the same connection.
                return newInspectionId;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets auto_inspection_created to 1 on the given row. That drops the row from
        /// GetInspectionsDueTodayAsync and GetNewInspectionsDueCreationAsync and stops
        /// CreateNextInspectionAsync from copying it again.
        /// </summary>
        public async Task UpdateParentInspectionFlag(int inspectionId)
        {
            bool isOpened = false;

            try
            {
                 var parameters = new
                {
                    InspectionId = inspectionId
                };
                // Execute query
                isOpened = OpenConnection();

                await _conn.ExecuteAsync(@"
                            UPDATE inspections
                            SET auto_inspection_created = 1
                            WHERE id = @InspectionId",
            parameters
        ); 
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the check row of a new inspection from its inspection type. The type's config is
        /// copied into config_checks, created_by and modified_by are taken from the type row, and
        /// both timestamps are NOW(). If no type has that id, nothing is inserted. The returned id
        /// comes from LAST_INSERT_ID() in the same batch.
        /// </summary>
        public async Task<int> CreateNextInspectionCheck(int newInspectionId, int InspectionTypeId)
        {
            bool isOpened = false;

            try
            {
                // Status is set to Active for the new check row rather than copied from the type.
                var parameters = new
                {
                    NewInspectionId = newInspectionId,
                    InspectionTypeId = InspectionTypeId,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                
                // Execute the insert query
                int newInspectionCheckId = await _conn.ExecuteScalarAsync<int>(
                      @"
                    INSERT INTO inspection_checks (
                        inspection_id,
                        config_checks,
                        created_on,
                        created_by,
                        modified_on,
                        modified_by,
                        status
                    ) 
                    SELECT
                        @NewInspectionId, 
                        config,
                        NOW(),
                        created_by,
                        NOW(),
                        modified_by,
                        @Status
                    FROM inspection_types
                    WHERE id = @InspectionTypeId;
                    SELECT LAST_INSERT_ID();",
                          parameters);

                return newInspectionCheckId;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        //Get the Short code for auto inspection (Creation)
        public InspectionShortCodesDTO GetShortCodeAutoInspection(int OrganisationId, int SiteId, int InspectionTypeId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    OrganisationId = OrganisationId,
                    SiteId = SiteId,
                    InspectionTypeId = InspectionTypeId
                };

                // Three scalar subqueries in a SELECT with no FROM always yield exactly one row. A
                // missing organisation, type or site therefore leaves only that short code null.
                // The site lookup also requires the site to belong to the given organisation.
                string query = @"SELECT
                                (SELECT short_code FROM organisations WHERE id = @OrganisationId ) AS OrganisationShortCode,
                                (SELECT short_code FROM inspection_types WHERE id = @InspectionTypeId ) AS InspectionTypeShortCode,
                                (SELECT short_code FROM incident_locations WHERE organisation_id = @OrganisationId AND id = @siteId) AS SiteShortCode;";
                isOpened = OpenConnection();
                // Runs synchronously through Query. Because exactly one row comes back,
                // FirstOrDefault returns a DTO rather than null.
                return _conn.Query<InspectionShortCodesDTO>(query, parameters).FirstOrDefault();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Resolves a status id by matching either past_tense_name or name among the organisation's
        /// active statuses. ExecuteScalarAsync takes the first row, and the SQL has no ORDER BY, so
        /// when several statuses match, which id is returned is not fixed. With no match the result
        /// is the int default, 0.
        /// </summary>
        public async Task<int> GetInspectionStatusIdByNameAsync(int organisationId, string name)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                SELECT id
                FROM inspection_statuses
                WHERE organisation_id = @OrganisationId
                    AND status = @Status
                    AND (past_tense_name = @Name OR name = @Name);",
                    new { OrganisationId = organisationId, Name = name, Status = (int)RecordStatus.Active }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

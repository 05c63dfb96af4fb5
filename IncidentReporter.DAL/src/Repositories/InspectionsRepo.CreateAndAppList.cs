/*
 * Reads and writes inspection data with Dapper over the shared _conn from BaseRepo. It looks up
 * attachments, creates inspections with their checks and signature-department rows, updates
 * status, frequency, project, checks and signatures, builds the app's paged inspection list, and
 * looks up an inspection, its type and the users holding a role. Every method follows one pattern:
 * set a flag to false, open the connection, run one command, and pass the flag to CloseConnection
 * in finally. Methods that take an IDbTransaction hand it to Dapper, so commit and rollback stay
 * with the caller. Checks and signature-department rows point to an inspection through
 * inspection_id, and CreateInspection returns the new inspection's id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {
        /// <summary>
        /// Returns null when no attachment has the id. The lookup is by id only; entity_type and
        /// status are not checked.
        /// </summary>
        public async Task<InspectionAttachmentDBO> GetInspectionAttachmentById(int attachmentId)
        {
            // isOpened stays false until OpenConnection returns. An exception while opening
            // therefore reaches the finally block with false, and CloseConnection is told this
            // call opened nothing. Every method below repeats this pattern.
            bool isOpened = false;
            try
            {
                isOpened =  OpenConnection();

                // The row is found by primary key alone, so it may belong to any entity_type.
                // EntityType and EntityId in the result tell which record owns it, and Path and
                // FileName come back as stored.
                const string sql = @"
                    SELECT 
                        id AS Id,
                        entity_type AS EntityType,
                        entity_id AS EntityId,
                        attachment_type AS AttachmentType,
                        path AS Path,
                        created_by AS CreatedBy,
                        created AS Created,
                        file_name AS FileName
                    FROM attachments a
                    WHERE id = @AttachmentId";

                // QueryFirstOrDefaultAsync maps the first row onto InspectionAttachmentDBO by the
                // column aliases. A renamed alias leaves its property at its default instead of
                // failing, so aliases and property names must change together.
                return await _conn.QueryFirstOrDefaultAsync<InspectionAttachmentDBO>(
                    sql,
                    new { AttachmentId = attachmentId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks the given signature checks of one inspection as signed. Dapper expands the id list
        /// for IN; the inspection_id condition keeps the update to that inspection's rows. The
        /// update timestamp is taken in UTC here.
        /// </summary>
        public async Task UpdatedIsSignedFlag(List<int> signatureCheckIds, int userId, int inspectionId)
        {
            bool isOpened = false;
            try
            {
                // DateTime.UtcNow is read once into the parameter object, so every row this
                // statement updates gets the same modified_on.
                var param = new
                {
                    SignatureCheckIds = signatureCheckIds,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = userId,
                    InspectionId = inspectionId
                };

                isOpened = OpenConnection();

                // Dapper expands @SignatureCheckIds into one parameter per id; for example (3, 8)
                // becomes IN (@SignatureCheckIds1, @SignatureCheckIds2). An empty list matches no
                // row and updates nothing.
                const string query = @"
                            UPDATE inspection_signature_departments
                            SET is_signed = 1,
                                modified_on = @ModifiedOn,
                                modified_by = @ModifiedBy
                            WHERE signature_check_id IN @SignatureCheckIds
                            AND inspection_id = @InspectionId";

                // is_signed is not tested, so rows already signed are matched again and get the
                // new modified_on and modified_by.
                await _conn.ExecuteAsync(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Overwrites config_checks on every inspection_checks row of the inspection; the WHERE
        /// does not narrow it to one check row.
        /// </summary>
        public async Task<int> UpdateInspectionChecks(InspectionCheckDBO inspectionCheck, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper reads ConfigChecks, ModifiedOn, ModifiedBy and InspectionId from the
                // InspectionCheckDBO, and its other properties are not bound. The command joins
                // the caller's transaction and returns the affected-row count.
                return await _conn.ExecuteAsync(@"UPDATE inspection_checks 
                                SET config_checks = @ConfigChecks, 
                                    modified_on = @ModifiedOn, 
                                    modified_by = @ModifiedBy 
                                WHERE inspection_id = @InspectionId", inspectionCheck, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// inspectionStatus.Id is the new status id; the audit fields come from the same object.
        /// Returns the number of affected rows, 0 when the id is unknown.
        /// </summary>
        public async Task<int> UpdateInspectionStatus(int inspectionId, InspectionStatusDBO inspectionStatus, IDbTransaction transaction = null)
        {
            // inspectionStatus is dereferenced while the parameters are built, so a null argument
            // throws before any connection is opened.
            bool isOpened = false;
            try
            {
                // Id is bound under the name InspectionStatusId, which keeps it apart from the
                // inspection's own id, passed separately as InspectionId.
                var param = new
                {
                    InspectionId = inspectionId,
                    InspectionStatusId = inspectionStatus.Id,
                    inspectionStatus.ModifiedOn,
                    inspectionStatus.ModifiedBy
                };

                isOpened = OpenConnection();

                // With the default null transaction, the update runs as its own statement outside
                // any unit of work.
                return await _conn.ExecuteAsync(@"UPDATE inspections 
                                SET inspection_status_id = @InspectionStatusId, 
                                     modified_on = @ModifiedOn,  
                                    modified_by = @ModifiedBy 
                                WHERE id = @InspectionId", param, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The frequency is stored as the enum name, which must match the strings the list query
        /// compares against when it computes NextDueDate. modified_on and modified_by are not
        /// changed here.
        /// </summary>
        public async Task<int> UpdateInspectionFrequency(int inspectionId, int lastInspectedById, FrequencyEnum frequency, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // Only the names Daily, Weekly, Monthly, Quarterly, HalfYearly and Yearly get a
                // NextDueDate in the list query. Any other stored name leaves NextDueDate and
                // NextOverdueDays NULL there. For example, a stored 'Weekly' gives created_on plus
                // 7 days.
                var param = new
                {
                    InspectionId = inspectionId,
                    Frequency = frequency.ToString(),
                    LastInspectedById = lastInspectedById
                };

                isOpened = OpenConnection();

                // The row is matched by id alone, so an inactive inspection is updated too.
                return await _conn.ExecuteAsync(@"UPDATE inspections 
                                SET last_inspected_by_id = @LastInspectedById, 
                                     frequency = @Frequency
                                WHERE id = @InspectionId", param, transaction).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The INSERT and SELECT LAST_INSERT_ID() run in one command on the same connection, so the
        /// returned value is this row's new id.
        /// </summary>
        public async Task<int> CreateInspection(InspectionDBO inspection, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened =  OpenConnection();
                // Binds all 21 columns from InspectionDBO by property name, so CreatedOn, Status
                // and the other audit values must be set on the object before the call.
                // ExecuteScalarAsync reads the single value of the trailing SELECT and converts it
                // to int.
                return await _conn.ExecuteScalarAsync<int>(@"
                            INSERT INTO inspections 
                            (name, uid, inspection_type_id, organisation_id, company_id, site_id, asset_id, asset_type_id,
                            process_id, location,
                            frequency, non_telmevo_assets, inspection_status_id, created_on, 
                            created_by, status, due_date, save_status, department_id, area_id, project_id) 
                            VALUES 
                            (@Name, @Uid, @InspectionTypeId, @OrganisationId, @CompanyId, @SiteId, @AssetId, @AssetTypeId,
                            @ProcessId, @Location,
                            @Frequency, @NonTelmevoAssets, @InspectionStatusId, @CreatedOn, 
                            @CreatedBy, @Status, @DueDate, @SaveStatus, @DepartmentId, @AreaId, @ProjectId);
                            SELECT LAST_INSERT_ID()", inspection, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Adds one inspection_checks row and returns its new id through LAST_INSERT_ID() in the
        /// same command. UpdateInspectionChecks later matches these rows by inspection_id, not by
        /// this returned id.
        /// </summary>
        public async Task<int> InsertInspectionChecks(InspectionCheckDBO inspectionCheck, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Binds InspectionId, ConfigChecks, CreatedOn, CreatedBy and Status from the
                // object. The row gets no modified_on or modified_by until UpdateInspectionChecks
                // sets them.
                return await _conn.ExecuteScalarAsync<int>(@"
                            INSERT INTO inspection_checks (inspection_id, config_checks, created_on, created_by, status) 
                            VALUES (@InspectionId, @ConfigChecks, @CreatedOn, @CreatedBy, @Status);
                            SELECT LAST_INSERT_ID();", inspectionCheck, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Unlike the other updates this takes no transaction; a null projectId clears the project.
        /// modified_on is set by the database in UTC.
        /// </summary>
        public async Task<int> UpdateInspectionProject(int inspectionId, int? projectId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // status is not tested, so an inactive inspection is updated too.
                return await _conn.ExecuteAsync(@"
                            UPDATE inspections 
                            SET project_id = @ProjectId, modified_on = UTC_TIMESTAMP(), modified_by = @ModifiedBy 
                            WHERE id = @InspectionId;", new { ProjectId = projectId, ModifiedBy = modifiedBy, InspectionId = inspectionId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Dapper runs the statement once per list item, all inside the given transaction; an empty
        /// list inserts nothing.
        /// </summary>
        public async Task BulkInsertInspectionSignatureDepartments(List<InspectionSignatureDepartmentDBO> signatureDepartments, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // The caller's transaction covers every per-item insert, so items inserted before
                // a failure depend on that transaction's commit or rollback. With a null
                // transaction, each insert stands on its own.
                isOpened = OpenConnection();
                // Nothing here checks for existing rows, so each call adds every item again;
                // InsertMissingInspectionSignatureDepartments is the variant that skips pairs
                // already present. Each item must carry all nine bound properties.
                await _conn.ExecuteAsync(
                        @"
                        INSERT INTO inspection_signature_departments 
                        (inspection_id, signature_check_id, department_id, mimeto_role_id, is_signed, assigned_to_user_id, created_on, created_by, status) 
                        VALUES (@InspectionId, @SignatureCheckId, @DepartmentId, @MimetoRoleId, @IsSigned, @AssignedToUserId, @CreatedOn, @CreatedBy, @Status);"
                        , signatureDepartments, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Null or empty input returns before a connection is opened.
        /// </summary>
        public async Task InsertMissingInspectionSignatureDepartments(List<InspectionSignatureDepartmentDBO> signatureDepartments, IDbTransaction transaction)
        {
            if (signatureDepartments == null || !signatureDepartments.Any())
                return;

            bool isOpened = false;
            try
            {
                // For each item, SELECT ... FROM DUAL yields one row only when no row with the
                // same inspection_id, signature_check_id and status exists. Items run one after
                // another in the same transaction, so a later item sees rows inserted by earlier
                // ones. department_id and mimeto_role_id are not part of the test. Example: items
                // for checks 5, 6 and 6 again with another department, where 5 already exists,
                // insert only the first item for 6.
                isOpened = OpenConnection();

                // Insert only missing rows
                await _conn.ExecuteAsync(
                    @"
                        INSERT INTO inspection_signature_departments
                        (inspection_id, signature_check_id, department_id, mimeto_role_id, is_signed,
                         assigned_to_user_id, created_on, created_by, status)
                        SELECT @InspectionId, @SignatureCheckId, @DepartmentId, @MimetoRoleId, 
                            @IsSigned, @AssignedToUserId, @CreatedOn, @CreatedBy, @Status
                        FROM DUAL
                        WHERE NOT EXISTS (
                            SELECT 1
                            FROM inspection_signature_departments
                            WHERE inspection_id = @InspectionId
                              AND signature_check_id = @SignatureCheckId
                              AND status = @Status
                        );",
                    signatureDepartments,
                    transaction)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one page of the organisation's active inspections of active types for the app
        /// list. The result is narrowed by the optional lists in appFilters.Filters, by the
        /// viewer's access rules unless SeeAllInspections is non-zero, by DepartmentIds and by
        /// AlreadyFetchedIds. Each row also carries the computed NextDueDate, NextInspectionId,
        /// NextOverdueDays and the active assignees' names.
        /// </summary>
        public async Task<List<InspectionResponseDBO>> GetUserAssoicatedInspection(InspectionAppFilterDBO appFilters)
        {
            bool isOpened = false;

            // The base WHERE tests it.status, so an inspection without a matching type row is
            // dropped even though inspection_types is LEFT JOINed. A missing or inactive site only
            // leaves SiteName null, because those tests sit in the join's ON clause.
            // AssignedToUsersString is null when there is no active assignee.
            try
            {
                // nd derives NextDueDate from created_on and frequency, not from due_date. For
                // each inspection, ni takes the smallest id and the earliest created_on among
                // active inspections of the same asset created later. NextOverdueDays counts the
                // days past NextDueDate up to that next inspection, or up to today when there is
                // none, and is 0 when not late. Example: Weekly, created on day 0, next one
                // created on day 10, gives a due date of day 7 and 3 overdue days. A NULL asset_id
                // finds no next inspection, and a NULL NextDueDate makes the days NULL.
                var query = new StringBuilder();

                // Builds one query from a fixed base plus optional AND clauses; every clause
                // appended later must start with " AND" and must come before the ORDER BY / LIMIT
                // appended at the end.
                query.Append(
                            @"SELECT
                                i.id AS Id,
                                i.name AS Name,
                                i.uid AS Uid,
                                i.inspection_type_id AS InspectionTypeId,
                                i.organisation_id AS OrganisationId,
                                org.organisation_name AS OrganisationName,
                                i.company_id AS CompanyId,
                                pc.company_name AS CompanyName,
                                i.site_id AS SiteId,
                                s.location_name AS SiteName,
                                i.frequency AS Frequency,       
                                i.due_date AS DueDate,
                                i.asset_id AS AssetId,
                                a.name AS AssetName,
                                a.unique_asset_id AS UniqueAssetId,
                                i.non_telmevo_assets AS NonTelmevoAssets,
                                i.inspection_status_id AS InspectionStatusId,
                                i.save_status AS SaveStatus,
                                ins.name AS InspectionStatus,
                                ins.past_tense_name AS InspectionPastStatusName,
                                ins.position AS Position,
                                it.inspection_type AS InspectionType,
                                i.created_on AS CreatedOn,
                                i.created_by AS CreatedBy,
                                i.modified_on AS ModifiedOn,
                                i.modified_by AS ModifiedBy,
                                i.status AS Status,
                                u.display_name AS RaisedByName,

                                /* ===== Next Due Date ===== */
                                nd.NextDueDate,
                                ni.NextInspectionId AS NextInspectionId,

                                /* ===== Next Overdue Days (SAME LOGIC) ===== */
                                CASE
                                    WHEN ni.NextInspectionCreatedOn IS NOT NULL THEN
                                        CASE
                                            WHEN ni.NextInspectionCreatedOn <= nd.NextDueDate
                                                THEN 0
                                            ELSE DATEDIFF(
                                                ni.NextInspectionCreatedOn,
                                                nd.NextDueDate
                                            )
                                        END
                                    ELSE
                                        CASE
                                            WHEN CURDATE() <= nd.NextDueDate
                                                THEN 0
                                            ELSE DATEDIFF(CURDATE(), nd.NextDueDate)
                                        END
                                END AS NextOverdueDays,

                                (SELECT GROUP_CONCAT(u2.display_name
                                                     ORDER BY u2.display_name SEPARATOR ', ')
                                 FROM inspection_assignees iaa
                                 JOIN users u2 ON u2.id = iaa.assigned_to
                                 WHERE iaa.status = @Status
                                   AND iaa.inspection_id = i.id) AS AssignedToUsersString,

                                i.department_id AS DepartmentId,
                                d.name AS DepartmentName,
                                it.is_for_qr_user AS IsForQrUser

                            FROM inspections i

                            /* ===== Compute NextDueDate once ===== */
                            JOIN (
                                SELECT
                                    id,
                                    CASE
                                        WHEN frequency = 'Daily'
                                            THEN DATE_ADD(created_on, INTERVAL 1 DAY)
                                        WHEN frequency = 'Weekly'
                                            THEN DATE_ADD(created_on, INTERVAL 7 DAY)
                                        WHEN frequency = 'Monthly'
                                            THEN DATE_ADD(created_on, INTERVAL 1 MONTH)
                                        WHEN frequency = 'Quarterly'
                                            THEN DATE_ADD(created_on, INTERVAL 3 MONTH)
                                        WHEN frequency = 'HalfYearly'
                                            THEN DATE_ADD(created_on, INTERVAL 6 MONTH)
                                        WHEN frequency = 'Yearly'
                                            THEN DATE_ADD(created_on, INTERVAL 1 YEAR)
                                        ELSE NULL
                                    END AS NextDueDate
                                FROM inspections
                            ) nd ON nd.id = i.id

                            /* ===== Immediate next inspection for same asset ===== */
                            LEFT JOIN (
                                SELECT
                                    i1.id,
                                    MIN(i2.id) AS NextInspectionId,
                                    MIN(i2.created_on) AS NextInspectionCreatedOn
                                FROM inspections i1
                                LEFT JOIN inspections i2
                                    ON i2.asset_id = i1.asset_id
                                    AND i2.created_on > i1.created_on
                                    AND i2.status = @Status
                                WHERE i1.status = @Status
                                GROUP BY i1.id
                            ) ni ON ni.id = i.id

                            LEFT JOIN organisations org
                                ON i.organisation_id = org.id
                            LEFT JOIN ptw_companies pc
                                ON i.company_id = pc.id
                            LEFT JOIN incident_locations s
                                ON i.site_id = s.id
                                AND s.status = @Status
                                AND s.is_active = @Status
                            LEFT JOIN users u
                                ON i.created_by = u.id
                            LEFT JOIN inspection_types it
                                ON i.inspection_type_id = it.id
                            LEFT JOIN inspection_statuses ins
                                ON i.inspection_status_id = ins.id
                            LEFT JOIN assets a
                                ON i.asset_id = a.id
                            LEFT JOIN departments d
                                ON i.department_id = d.id

                            WHERE
                                i.status = @Status
                                AND it.status = @Status
                                AND i.organisation_id = @OrganisationId
                ");

                /* ---------- Filters ---------- */

                if (appFilters.Filters.SiteId != null && appFilters.Filters.SiteId.Any())
                {
                    // Each list filter is added only for a non-empty list, so a null or empty list
                    // means no condition on that column. The whole list is bound from the
                    // parameter object and expanded by Dapper.
                    query.Append(" AND i.site_id IN @SiteId");
                }

                if (appFilters.Filters.CompanyId != null && appFilters.Filters.CompanyId.Any())
                {
                    // Example: CompanyId [2, 5] becomes IN (@CompanyId1, @CompanyId2) and keeps
                    // inspections of either company.
                    query.Append(" AND i.company_id IN @CompanyId");
                }

                if (appFilters.Filters.InspectionTypeId != null && appFilters.Filters.InspectionTypeId.Any())
                {
                    query.Append(" AND i.inspection_type_id IN @InspectionTypeId");
                }

                if (appFilters.Filters.InspectionStatusId != null && appFilters.Filters.InspectionStatusId.Any())
                {
                    // InspectionStatusId is the inspection's workflow status, not the record
                    // status column that @Status tests.
                    query.Append(" AND i.inspection_status_id IN @InspectionStatusId");
                }

                if (appFilters.Filters.DepartmentId != null && appFilters.Filters.DepartmentId.Any())
                {
                    // This is the user-chosen department filter. The DepartmentIds clause further
                    // down is ANDed with it, so a row must be in both lists.
                    query.Append(" AND i.department_id IN @DepartmentId");
                }

                // FromDate and ToDate are converted to UTC from appFilters.TimeZone in the
                // parameter object below when a time zone is given; created_on is compared as
                // stored.
                if (appFilters.Filters.FromDate != null)
                {
                    // FromDate keeps its time of day; only ToDate is widened to the end of its
                    // day.
                    query.Append(" AND i.created_on >= @FromDate");
                }
                if (appFilters.Filters.ToDate != null)
                {
                    // ToDate is bound as its date part plus one day minus one tick, so any time on
                    // the chosen day becomes 23:59:59.9999999 of that day before the time-zone
                    // conversion. A row created at any moment of that day is therefore included.
                    query.Append(" AND i.created_on <= @ToDate");
                }

                /* ---------- Access rules ---------- */

                if (appFilters.Filters.SeeAllInspections == 0)
                {
                    // When SeeAllInspections is 0, the viewer sees an inspection they created, are
                    // an active assignee of, or have an active signature row assigned to. The
                    // third branch counts only when IncludeInactiveCreatorInspections is 1. It
                    // admits inspections whose creator, an active assignee or a signer has status
                    // or is_active 0 in this organisation, but only when the viewer is an active
                    // member tied through user_companies to the inspection's company, and that
                    // company is active in the organisation. Any non-zero SeeAllInspections skips
                    // all of these rules.
                    query.Append(@"
                                AND (
                                        -- Condition A: Creator OR Assignee
                                        (
                                            i.created_by = @UserId
                                            OR EXISTS (
                                                SELECT 1 
                                                FROM inspection_assignees ia
                                                WHERE ia.inspection_id = i.id
                                                AND ia.status = @Status
                                                AND ia.assigned_to = @UserId
                                            )
                                        )

                                        OR

                                        -- Condition B: Pending signature for user
                                        EXISTS (
                                            SELECT 1
                                            FROM inspection_signature_departments sd
                                            WHERE sd.inspection_id = i.id
                                                AND sd.status = @Status
                                                AND sd.assigned_to_user_id = @UserId
                                        )

                                        OR

        -- Condition C: Creator is inactive in this organisation
        (
            @IncludeInactiveCreatorInspections = 1
            AND (
                EXISTS (
                    SELECT 1
                    FROM user_organisation creator_uo
                    WHERE creator_uo.user_id = i.created_by
                        AND creator_uo.organisation_id = @OrganisationId
                        AND (
                            creator_uo.status = @InactiveStatus
                            OR creator_uo.is_active = @InactiveStatus
                        )
                )
                OR EXISTS (
                    SELECT 1
                    FROM inspection_assignees inactive_ia
                    INNER JOIN user_organisation assignee_uo
                        ON assignee_uo.user_id = inactive_ia.assigned_to
                        AND assignee_uo.organisation_id = @OrganisationId
                    WHERE inactive_ia.inspection_id = i.id
                        AND inactive_ia.status = @Status
                        AND (
                            assignee_uo.status = @InactiveStatus
                            OR assignee_uo.is_active = @InactiveStatus
                        )
                    )
                OR EXISTS (
                    SELECT 1
                    FROM inspection_signature_departments inactive_sd
                    INNER JOIN user_organisation signature_uo
                        ON signature_uo.user_id = inactive_sd.assigned_to_user_id
                        AND signature_uo.organisation_id = @OrganisationId
                    WHERE inactive_sd.inspection_id = i.id
                        AND inactive_sd.status = @Status
                        AND inactive_sd.assigned_to_user_id IS NOT NULL
                        AND (
                            signature_uo.status = @InactiveStatus
                            OR signature_uo.is_active = @InactiveStatus
                        )
                )
            )
            AND EXISTS (
                SELECT 1
                FROM user_companies viewer_uc
                INNER JOIN user_organisation viewer_uo
                    ON viewer_uo.user_id = viewer_uc.user_id
                    AND viewer_uo.organisation_id = viewer_uc.organisation_id
                    AND viewer_uo.status = @Status
                    AND viewer_uo.is_active = @Status
                INNER JOIN ptw_companies viewer_pc
                    ON viewer_pc.id = viewer_uc.ptw_company_id
                    AND viewer_pc.organisation_id = @OrganisationId
                    AND viewer_pc.status = @Status
                    AND viewer_pc.is_active = @Status
                WHERE viewer_uc.user_id = @UserId
                    AND viewer_uc.organisation_id = @OrganisationId
                    AND viewer_uc.ptw_company_id = i.company_id
            )
        )
                                )
                            ");
                }

                // Matches inspections having any of the given users as an active assignee;
                // combined with AND, so it narrows the access rules above rather than widening
                // them.
                if (appFilters.Filters.AssignedTo != null && appFilters.Filters.AssignedTo.Any())
                {
                    // ia is declared again inside this EXISTS. It is local to the subquery, so it
                    // does not clash with the ia in the access rules. Example: AssignedTo [7, 9]
                    // keeps inspections where user 7 or user 9 is an active assignee.
                    query.Append(@" AND EXISTS (
                       SELECT 1 FROM inspection_assignees ia
                       WHERE ia.inspection_id = i.id
                       AND ia.status = @Status
                       AND ia.assigned_to IN @AssignedTo
                   )");
                }

                // The bound value is SaveStatus.ToString(), so the column is compared with the
                // text form of the value.
                if (appFilters.Filters.SaveStatus.HasValue)
                {
                    // A row is kept only when save_status equals that text, so the stored form and
                    // the enum's ToString output must agree.
                    query.Append(" AND i.save_status = @SaveStatus");
                }

                /* ---------- RBAC: Department restriction ---------- */
                if (appFilters.DepartmentIds != null && appFilters.DepartmentIds.Any())
                {
                    // DepartmentIds comes from appFilters itself, not from Filters; a null or
                    // empty list adds no department restriction.
                    query.Append(" AND i.department_id IN @DepartmentIds");
                }

                // Excludes ids the caller already holds. Because OFFSET is applied after this
                // exclusion, a caller sending both AlreadyFetchedIds and a page number above 1
                // skips rows twice.
                if (appFilters.AlreadyFetchedIds != null && appFilters.AlreadyFetchedIds.Any())
                {
                    // AlreadyFetchedIds is bound under the name AlreadyFetchedInspectionIds, and
                    // this clause must use that name.
                    query.Append(" AND i.id NOT IN @AlreadyFetchedInspectionIds");
                }

                // Zero or negative page number falls back to 1 and limit to 20. Example: page 3,
                // limit 20 gives offset 40.
                int pageNumber = appFilters.Filters.PageNumber > 0 ? appFilters.Filters.PageNumber : 1;
                int limit = appFilters.Filters.PageLimit > 0 ? appFilters.Filters.PageLimit : 20;
                // Example: PageNumber 0 with PageLimit 50 gives page 1 and offset 0, and
                // PageNumber 2 with PageLimit 0 gives limit 20 and offset 20.
                int offset = (pageNumber - 1) * limit;

                // Ordering by id keeps paging stable across calls; new inspections appear first.
                query.Append(@"
                    ORDER BY i.id DESC
                    LIMIT @PageLimit OFFSET @Offset
                ");

                // Dapper expands list parameters for "IN @Name". The filters above append an IN
                // clause only for non-empty lists, because an empty list would not match any row.
                // Status = 1 and InactiveStatus = 0 are the values used for the status and
                // is_active columns throughout the query.
                var result = new
                {
                    OrganisationId = appFilters.OrgId,
                    Status = 1,
                    UserId = appFilters.CurrentUserId,
                    appFilters.RoleIds,
                    appFilters.DepartmentIds,
                    InactiveStatus = 0,
                    appFilters.Filters.AssignedTo,
                    AlreadyFetchedInspectionIds = appFilters.AlreadyFetchedIds,
                    appFilters.Filters.SiteId,
                    appFilters.Filters.CompanyId,
                    DepartmentId = appFilters.Filters.DepartmentId,
                    appFilters.Filters.InspectionTypeId,
                    appFilters.Filters.InspectionStatusId,
                    FromDate = appFilters.Filters.FromDate is null ? (DateTime?)null : (appFilters.TimeZone is null ? appFilters.Filters.FromDate.Value : TimeZoneInfo.ConvertTimeToUtc(appFilters.Filters.FromDate.Value, appFilters.TimeZone)),
                    ToDate = appFilters.Filters.ToDate is null ? (DateTime?)null : (appFilters.TimeZone is null ? appFilters.Filters.ToDate.Value.Date.AddDays(1).AddTicks(-1) : TimeZoneInfo.ConvertTimeToUtc(appFilters.Filters.ToDate.Value.Date.AddDays(1).AddTicks(-1),appFilters.TimeZone)),
                    SaveStatus = appFilters.Filters.SaveStatus.ToString(),
                    appFilters.Filters.IncludeInactiveCreatorInspections,
                    PageNumber = 0,
                    PageLimit = limit,
                    Offset = offset
                };

                // The connection is opened only after the SQL and parameters are built, so an
                // exception while building leaves it untouched; the finally block closes it only
                // if this call opened it.
                isOpened = OpenConnection();

                // Dapper sends only the members of the parameter object that the SQL text names,
                // so members used only by clauses not appended are ignored. Columns map onto
                // InspectionResponseDBO by their aliases, including the computed NextDueDate,
                // NextInspectionId and NextOverdueDays.
                return (await _conn.QueryAsync<InspectionResponseDBO>(query.ToString(), result)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The inspection's own row with its type name and raiser, or null when the id is
        /// unknown.
        /// </summary>
        public InspectionDBO GetInspectionDetailsByInspectionId(int inspectionId)
        {
            bool isOpened = false;
            try
            {
                // No status filter is applied, so inactive inspections are returned too. The LEFT
                // JOINs keep the row when the type or the creator is missing, leaving
                // InspectionType or RaisedByName null.
                const string sql = @"
                            SELECT
                                i.id AS Id,
                                i.name AS Name,
                                i.uid AS Uid,
                                i.inspection_type_id AS InspectionTypeId,
                                it.inspection_type AS InspectionType,
                                i.organisation_id AS OrganisationId,
                                i.company_id AS CompanyId,
                                i.site_id AS SiteId,
                                i.frequency AS Frequency,
                                i.due_date AS DueDate,
                                i.asset_id AS AssetId,
                                i.inspection_status_id AS InspectionStatusId,
                                i.save_status AS SaveStatus,
                                i.department_id AS DepartmentId,
                                i.created_on AS CreatedOn,
                                i.created_by AS CreatedBy,
                                u.display_name AS RaisedByName,
                                i.modified_on AS ModifiedOn,
                                i.modified_by AS ModifiedBy,
                                i.status AS Status
                            FROM inspections i
                            LEFT JOIN inspection_types it ON it.id = i.inspection_type_id
                            LEFT JOIN users u ON u.id = i.created_by
                            WHERE i.id = @InspectionId";

                isOpened = OpenConnection();
                // Runs synchronously and without a transaction, unlike the async methods above.
                return _conn.QueryFirstOrDefault<InspectionDBO>(sql, new { InspectionId = inspectionId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's active inspection type with this id, its stored config in
        /// ConfigJson, or null.
        /// </summary>
        public InspectionTypeDBO GetInspectionTypeByOrgId(int orgId, int? inspectionTypeId)
        {
            bool isOpened = false;
            try
            {
                // it.config is selected twice, so ConfigJson and ConfigString are both filled from
                // the same stored column.
                const string sql = @"
                            SELECT it.id AS InspectionTypeId,
                                   it.inspection_type AS InspectionTypeName,
                                   it.short_code AS ShortCode,
                                   it.frequency AS Frequency,
                                   it.asset_type_id AS AssetTypeId,
                                   it.organisation_id AS OrganisationId,
                                   it.config AS ConfigJson,
                                   it.config AS ConfigString,
                                   it.created_on AS CreatedOn,
                                   it.created_by AS CreatedBy,
                                   it.modified_on AS ModifiedOn,
                                   it.modified_by AS ModifiedBy
                            FROM inspection_types it
                            WHERE it.id = @InspectionTypeId
                              AND it.organisation_id = @OrgId
                              AND it.status = @Status";

                isOpened = OpenConnection();
                // A null inspectionTypeId binds as NULL, and id = NULL is never true, so the
                // method returns null.
                return _conn.QueryFirstOrDefault<InspectionTypeDBO>(sql, new { InspectionTypeId = inspectionTypeId, OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The active members of the organisation who hold this role.
        /// </summary>
        public List<int> GetUserIdsWithMimetoRoleIdOrgId(int mimetoRoleId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // The join requires the user's membership row in the same organisation to be
                // active on both status and is_active. DISTINCT removes repeats when a user holds
                // the role through more than one row.
                const string sql = @"
                            SELECT DISTINCT umr.user_id
                            FROM user_mimeto_role umr
                            INNER JOIN user_organisation uo
                                ON uo.user_id = umr.user_id
                               AND uo.organisation_id = umr.org_id
                               AND uo.status = @Status
                               AND uo.is_active = @Status
                            WHERE umr.mimeto_role_id = @MimetoRoleId
                              AND umr.org_id = @OrgId";

                isOpened = OpenConnection();
                // Query<int> maps the single user_id column, and the list is empty rather than
                // null when nobody matches.
                return _conn.Query<int>(sql, new { MimetoRoleId = mimetoRoleId, OrgId = orgId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

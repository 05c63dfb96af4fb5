/*
 * Reads and writes permit-to-work data in MySQL through Dapper. It covers full permit details with
 * resolved user names, company short-code lookups, site and job-type lookups, validation requests
 * and the people involved in them, inserting a validation, and a version-checked status update.
 * Most methods follow one pattern: build parameterized SQL, call OpenConnection, run the query on
 * the shared _conn field, then pass the flag OpenConnection returned to CloseConnection in a
 * finally block. UpdatePermitToWorkStatusDetails is the exception and uses _conn directly.
 * Single-record reads take the first row with FirstOrDefault and so return null when nothing
 * matches.
 */
using Dapper;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Retrieves work permit details based on the provided permit ID and organization ID.
        /// </summary>
        /// <param name="permitId">The ID of the permit to retrieve details for.</param>
        /// <param name="orgId">The organization ID associated with the permit.</param>
        /// <returns>
        /// A <see cref="PermitToWorkExportDBO"/> object containing the work permit details if found; otherwise, null.
        /// </returns>
        public PermitToWorkExportDBO GetWorkPermitDetailsById(int permitId, int orgId)
        {
            // isOpened starts false so that, if OpenConnection throws before assigning it, the
            // finally block still has a defined value to hand to CloseConnection; every method
            // below that opens a connection repeats this pairing.
            var isOpened = false;
            try
            {
                // The three correlated subqueries each take the earliest active job-type link,
                // meaning the lowest permit_to_work_job_types.id with status 1. GROUP_CONCAT over
                // the ptwt4/jt5 joins instead lists every linked job type whatever the link
                // status, and GROUP BY ptw.id folds the extra rows those joins produce. Example:
                // active links 5 (Hot Work) and 7 (Excavation) give JobTypeId and JobTypeName from
                // link 5, and JobTypeNames "Hot Work, Excavation" in no guaranteed order. Each
                // *ByName uses display_name when it has characters and otherwise falls back to
                // "first last"; a NULL display_name also falls back.
                var sql = @"
            SELECT 
            ptw.id AS Id,
             (SELECT jt1.id 
             FROM permit_to_work_job_types ptwt1 
             JOIN ptw_job_types jt1 ON ptwt1.job_type_id = jt1.id 
             WHERE ptwt1.permit_to_work_id = ptw.id AND ptwt1.status = 1 
             ORDER BY ptwt1.id ASC 
             LIMIT 1) AS JobTypeId,
            (SELECT jt2.job_type 
             FROM permit_to_work_job_types ptwt2 
             JOIN ptw_job_types jt2 ON ptwt2.job_type_id = jt2.id 
             WHERE ptwt2.permit_to_work_id = ptw.id AND ptwt2.status = 1 
             ORDER BY ptwt2.id ASC 
             LIMIT 1) AS JobTypeName,
            (SELECT jt3.document_number
             FROM permit_to_work_job_types ptwt3 
             JOIN ptw_job_types jt3 ON ptwt3.job_type_id = jt3.id 
             WHERE ptwt3.permit_to_work_id = ptw.id AND ptwt3.status = 1 
             ORDER BY ptwt3.id ASC 
             LIMIT 1) AS DocumentNumber,
            ptw.organisation_id AS OrganisationId,
            ptw.company_id AS CompanyId,
            ptw.site_id AS SiteId,
            ptw.ptw_uid AS PermitToWorkUId,
            ptw.work_location AS WorkLocation,
            ptw.scope_of_work AS ScopeOfWork,
            ptw.ptw_start_date AS PermitToWorkStartDate,
            ptw.ptw_end_date AS PermitToWorkEndDate,
            ptw.ptw_start_time AS PtwStartTime,
            ptw.ptw_end_time AS PtwEndTime,
            ptw.no_of_workers AS NoOfWorkers,
            ptw.tools_used AS ToolsUsed,
            ptw.work_description AS WorkDescription,
            ptw.reference_permit_no AS ReferencePermitNumber,
            ptw.lat AS Latitude, 
            ptw.`long` AS Longitude,
            ptw.requested_by AS RequestedBy,
            ptw.requested_on AS RequestedOn,
            ptw.issued_on AS IssuedOn,
            ptw.issued_by AS IssuedBy,
            ptw.approved_by AS ApprovedBy,
            ptw.status AS Status,
            ptw.approved_on AS ApprovedOn,
            ptw.ptw_status AS PermitToWorkStatus,
            ptw.ptw_version AS PtwVersion,
            ptw.created_on AS CreatedOn,
            ptw.created_by AS CreatedBy,
            ptw.modified_on AS ModifiedOn,
            ptw.modified_by AS ModifiedBy,
            ptw.reviewed_by AS ReviewedBy,
            ptw.reviewed_on AS ReviewedOn,
            il.location_name AS SiteName,
            comp.company_name AS CompanyName,
            GROUP_CONCAT(jt5.job_type SEPARATOR ', ') AS JobTypeNames,
            IF(CHAR_LENGTH(u.display_name) > 0, u.display_name, CONCAT(u.first_name, ' ', u.last_name)) AS RequestedByName,
            IF(CHAR_LENGTH(u1.display_name) > 0, u1.display_name, CONCAT(u1.first_name, ' ', u1.last_name)) AS ApprovedByName,
            IF(CHAR_LENGTH(u2.display_name) > 0, u2.display_name, CONCAT(u2.first_name, ' ', u2.last_name)) AS IssuedByName,
            IF(CHAR_LENGTH(u3.display_name) > 0, u3.display_name, CONCAT(u3.first_name, ' ', u3.last_name)) AS ReviewedByName,
            CONCAT(u.country_code, '', u.mobile_number) AS RequestedByMobileNumber,
            CONCAT(u1.country_code, '', u1.mobile_number) AS ApprovedByMobileNumber,
            CONCAT(u2.country_code, '', u2.mobile_number) AS IssuedByMobileNumber,
            CONCAT(u3.country_code, '', u3.mobile_number) AS ReviewedByMobileNumber,
            CASE WHEN ptw.ptw_status = 9 THEN CONCAT(u4.first_name, ' ', u4.last_name) ELSE '' END AS ExtRequestedByName,
            CASE WHEN ptw.ptw_status = 10 THEN CONCAT(u5.first_name, ' ', u5.last_name) ELSE '' END AS ExtIssuedByName,
            CASE WHEN ptw.ptw_status = 11 THEN CONCAT(u6.first_name, ' ', u6.last_name) ELSE '' END AS ExtReviewedByName,
            CASE WHEN ptw.ptw_status = 12 THEN CONCAT(u7.first_name, ' ', u7.last_name) ELSE '' END AS ExtApprovedByName,
            CASE WHEN ptw.ptw_status = 7 THEN CONCAT(u8.first_name, ' ', u8.last_name) ELSE '' END AS CancelledByName,
            CASE WHEN ptw.ptw_status = 8 THEN CONCAT(u9.first_name, ' ', u9.last_name) ELSE '' END AS ReApprovedByName,
            CASE WHEN ptw.ptw_status = 5 THEN CONCAT(u10.first_name, ' ', u10.last_name) ELSE '' END AS RejectedByName,
            CASE WHEN ptw.ptw_status = 13 THEN CONCAT(u11.first_name, ' ', u11.last_name) ELSE '' END AS ExtRejectedByName,
            CASE WHEN ptw.ptw_status = 9 THEN ptw.modified_on ELSE NULL END AS ExtRequestedOn,
            CASE WHEN ptw.ptw_status = 10 THEN ptw.modified_on ELSE NULL END AS ExtIssuedOn,
            CASE WHEN ptw.ptw_status = 11 THEN ptw.modified_on ELSE NULL END AS ExtReviewedOn,
            CASE WHEN ptw.ptw_status = 12 THEN ptw.modified_on ELSE NULL END AS ExtApprovedOn,
            CASE WHEN ptw.ptw_status = 7 THEN ptw.modified_on ELSE NULL END AS CancelledOn,
            CASE WHEN ptw.ptw_status = 8 THEN ptw.modified_on ELSE NULL END AS ReApprovedOn,
            CASE WHEN ptw.ptw_status = 5 THEN ptw.modified_on ELSE NULL END AS RejectedOn,
            CASE WHEN ptw.ptw_status = 13 THEN ptw.modified_on ELSE NULL END AS ExtRejectedOn,
            ptwc.permit_to_work_checks AS PermitToWorkChecksString,
            ptwc.ptw_closure_checks AS StringPtwClosureChecks,
            ptw.department_id as DepartmentId,
            d.name as DepartmentName
        FROM permit_to_work ptw
        LEFT JOIN incident_locations il ON ptw.site_id = il.id
        LEFT JOIN ptw_companies comp ON ptw.company_id = comp.id
        LEFT JOIN users u ON ptw.requested_by = u.id
        LEFT JOIN users u1 ON ptw.approved_by = u1.id
        LEFT JOIN users u2 ON ptw.issued_by = u2.id
        LEFT JOIN users u3 ON ptw.reviewed_by = u3.id
        LEFT JOIN users u4 ON ptw.modified_by = u4.id AND ptw.ptw_status = 9
        LEFT JOIN users u5 ON ptw.modified_by = u5.id AND ptw.ptw_status = 10
        LEFT JOIN users u6 ON ptw.modified_by = u6.id AND ptw.ptw_status = 11
        LEFT JOIN users u7 ON ptw.modified_by = u7.id AND ptw.ptw_status = 12
        LEFT JOIN users u8 ON ptw.modified_by = u8.id AND ptw.ptw_status = 7
        LEFT JOIN users u9 ON ptw.modified_by = u9.id AND ptw.ptw_status = 8
        LEFT JOIN users u10 ON ptw.modified_by = u10.id AND ptw.ptw_status = 5
        LEFT JOIN users u11 ON ptw.modified_by = u11.id AND ptw.ptw_status = 13
        LEFT JOIN ptw_checks ptwc ON ptw.id = ptwc.permit_to_work_id
        LEFT JOIN permit_to_work_job_types ptwt4 ON ptw.id = ptwt4.permit_to_work_id
        LEFT JOIN ptw_job_types jt5 ON ptwt4.job_type_id = jt5.id
        LEFT JOIN departments d ON ptw.department_id = d.id
        WHERE ptw.id = @PermitId AND 
              ptw.organisation_id = @OrgId AND
              il.status = @Status AND 
              il.is_active = @Status AND
              comp.status = @Status AND
              comp.is_active = @Status AND
              ptw.status = @Status AND 
              comp.status = @Status
        GROUP BY ptw.id;";
                // Status 1 is applied to the permit, the site and the company. Because the WHERE
                // clause tests il and comp columns, a permit whose site or company row is missing
                // or inactive yields no row at all, even though those tables are LEFT JOINed.
                var param = new { OrgId = orgId, PermitId = permitId, Status = 1 };

                isOpened = OpenConnection();
                // The u4–u11 joins match only when ptw_status equals the code in their ON clause,
                // so at most one status-specific name/time pair is filled. That pair holds the
                // modifier's name and modified_on; the rest hold '' and NULL. Example: ptw_status
                // 7 gives CancelledByName from modified_by and CancelledOn = modified_on, with
                // every other Ext*, ReApproved* and Rejected* pair empty. The method returns null
                // when no row survives the filters.
                return _conn.Query<PermitToWorkExportDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the short code of a company based on the provided company short code and organisation ID.
        /// </summary>
        /// <param name="CompanyShortCode">The short code of the company to retrieve.</param>
        /// <param name="orgId">The organisation ID associated with the company.</param>
        /// <returns>
        /// A string representing the short code of the company if found; otherwise, null.
        /// </returns>
        public string GetCompanyShortCode(string CompanyShortCode, int orgId)
        {
            var isOpened = false;
            try
            {
                // This is an exact match that returns the short code itself, so a non-null result
                // only shows that an active company in this organisation already uses the code.
                // Null means it is free.
                var sql = @"SELECT c.short_code
                                        from ptw_companies as c
                                where c.short_code = @CompanyShortCode AND c.organisation_id = @OrganisationId AND c.status = @Status";

                var param = new
                {
                    CompanyShortCode = CompanyShortCode,
                    OrganisationId = orgId,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                return _conn.Query<string>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the short code of a company based on the provided company ID, short code, and organisation ID.
        /// </summary>
        /// <param name="CompanyShortCode">The short code of the company to retrieve.</param>
        /// <param name="orgId">The organisation ID associated with the company.</param>
        /// <param name="ptwCompanyId">The ID of the PTW company to exclude from the search.</param>
        /// <returns>
        /// A string representing the short code of the company if found; otherwise, null.
        /// </returns>
        public string GetCompanyShortCodeById(string CompanyShortCode, int orgId, int ptwCompanyId)
        {
            var isOpened = false;
            try
            {
                // The short code is compared with LIKE, so any % or _ in the argument acts as a
                // wildcard; without them the comparison behaves like equality. The row with
                // ptwCompanyId is excluded, so a company's own code does not count as a clash when
                // that company is edited.
                var sql = @"SELECT c.company_name,
                                c.short_code
                                FROM ptw_companies as c
                                WHERE c.id != @PtwCompanyId AND c.organisation_id = @OrganisationId AND c.short_code LIKE @CompanyShortCode AND c.status = @Status";

                var param = new
                {
                    PtwCompanyId = ptwCompanyId,
                    OrganisationId = orgId,
                    CompanyShortCode = CompanyShortCode,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                var response= _conn.Query<string>(sql, param).FirstOrDefault();
                return response;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches a company record based on the specified PTW company ID and organization ID.filter results by the specified status.
        /// </summary>
        /// <param name="ptwCompanyId">The ID of the PTW company to retrieve.</param>
        /// <param name="orgId">The organization ID associated with the company.</param>
        /// <returns>
        /// A <see cref="CompanyDBO"/> object containing the company details if found; otherwise, null.
        /// </returns>
        public CompanyDBO GetCompanyByCompanyId(int ptwCompanyId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Only status is filtered, not is_active, so a company switched inactive but with
                // active status is still returned, and IsActive is left for the caller to check. A
                // company from another organisation returns null.
                var sql = @"SELECT pc.id AS Id,  
                                    pc.company_name AS CompanyName,
                                    pc.short_code AS CompanyShortCode,
                                    pc.organisation_id AS OrganisationId,
                                    pc.is_active AS IsActive,
                                    pc.status AS Status,
                                    pc.created_on AS CreatedOn,
                                    pc.updated_on AS UpdatedOn,
                                    pc.created_by AS CreatedBy,
                                    pc.updated_by AS UpdatedBy
                                    FROM ptw_companies pc
                                    WHERE pc.id = @ptwCompanyId AND pc.organisation_id = @orgId AND pc.status = @Status;";

                var param = new
                {
                    ptwCompanyId = ptwCompanyId,
                    orgId = orgId,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                return _conn.Query<CompanyDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves users related to a specific incident location site.
        /// </summary>
        /// <param name="siteId">The ID of the incident location site.</param>
        /// <returns>A list of SiteUserDBO objects containing user IDs and incident location IDs.</returns>
        public List<SiteUserDBO> GetUsersRelatedToSiteId(int siteId, List<int> userIds)
        {
            var isOpened = false;
            try
            {
                // Dapper expands @userIds into one parameter per element, and an empty list
                // matches no rows. The result holds only the listed users assigned to this site,
                // so any listed user missing from it is not linked to the site. The method returns
                // an empty list rather than null when nothing matches.
                var sql = @"SELECT user_id as UserId, 
                                        incident_location_id as IncidentLocationId 
                                        FROM incident_sites 
                                        WHERE incident_location_id = @siteId 
                                        AND user_id IN @userIds;";
                var param = new
                {
                    siteId,
                    userIds
                };
                isOpened = OpenConnection();
                return _conn.Query<SiteUserDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a list of job type names based on the provided job type IDs.
        /// </summary>
        /// <param name="jobTypeIds">The list of job type IDs to retrieve.</param>
        /// <returns>A list of job type names corresponding to the provided IDs.</returns>
        public List<string> GetJobTypeNamesByIds(List<int> jobTypeIds, int organisationId)
        {
            var isOpened = false;
            try
            {
                // Ids from another organisation or with status other than 1 are dropped silently,
                // so the result can be shorter than jobTypeIds. Its order follows the database,
                // not the input list.
                var sql = @"SELECT job_type AS JobType
                         FROM ptw_job_types
                         WHERE organisation_id = @organisationId 
                           AND id IN @jobTypeIds 
                           AND status = 1;";
                var parameters = new { jobTypeIds, organisationId };
                isOpened = OpenConnection();
                return _conn.Query<string>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the validation with the latest requested_on for the permit, filling only
        /// PtwData; all other properties keep their defaults. Rows with a NULL requested_on sort
        /// last under DESC in MySQL. The method returns null when the permit has no validations.
        /// </summary>
        public PtwValidationDBO GetValidationsDataByPermitId(int permitId)
        {
            var isOpened = false;
            try
            {
                var sql = @"SELECT ptw_data as PtwData FROM ptw_validations WHERE ptw_id = @PermitId ORDER BY requested_on DESC";
                var param = new
                {
                    PermitId = permitId,
                };
                isOpened = OpenConnection();
                return _conn.Query<PtwValidationDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the newest validation of the permit by created_on. When extensionRequestedDate
        /// is given, only validations created on the same calendar date qualify, because DATE()
        /// drops the time. For example, 14:30 on a given day matches rows created at any time that
        /// day. A null date disables that filter.
        /// </summary>
        public async Task<PtwValidationDBO> GetValidationsDetailsByPermitId(int permitId,DateTime? extensionRequestedDate= default)
        {
            var isOpened = false;
            try
            {
                // A person's name is produced only when the matching step has a timestamp. CONCAT
                // yields NULL when the user row is missing, which IFNULL turns into 'Unknown
                // User'. The mobile columns are NULL if either part is NULL; otherwise country
                // code 91 and number 12345 give "9112345". Each coordinate subquery reads the
                // activity row for this permit and validation with the matching activity status,
                // taking the first with LIMIT 1 and no ordering.
                var sql = @"SELECT pv.id AS Id,
                                        pv.ptw_id AS PtwId,
                                        pv.ptw_data AS PtwData,
                                        pv.requested_by AS ValidationRequestedBy,
                                        pv.requested_on AS ValidationRequestedOn,
                                        pv.ptw_previous_data AS PtwPreviousData,
                                        pv.ptw_data AS PtwData,
                                        pv.issued_by AS ValidationIssuedBy,
                                        pv.issued_on AS ValidationIssuedOn,
                                        pv.approved_by AS ValidationApprovedBy,
                                        pv.approved_on AS ValidationApprovedOn,
                                        pv.rejected_by AS ValidationRejectedBy,
                                        pv.rejected_on AS ValidationRejectedOn,
                                        pv.created_by AS CreatedBy,
                                        pv.created_on AS CreatedOn,
                                        pv.updated_by AS UpdatedBy,
                                        pv.updated_on AS UpdatedOn,
                                        pv.validation_status AS ValidationStatus,
                                        pv.rejection_reason AS RejectionReason,
                                        pv.issuer_assigned_to AS IssuerAssignedTo,
                                        pv.approver_assigned_to AS ApproverAssignedTo,
                                        IF(pv.requested_on IS NOT NULL, IFNULL(CONCAT(u1.first_name, ' ', u1.last_name), 'Unknown User'), NULL) AS ValidationRequestedByName,
                                        IF(pv.rejected_on IS NOT NULL, IFNULL(CONCAT(u2.first_name, ' ', u2.last_name), 'Unknown User'), NULL) AS ValidationRejectedByName,
                                        IF(pv.approved_on IS NOT NULL, IFNULL(CONCAT(u3.first_name, ' ', u3.last_name), 'Unknown User'), NULL) AS ValidationApprovedByName,
                                        IF(pv.issued_on IS NOT NULL, IFNULL(CONCAT(u4.first_name, ' ', u4.last_name), 'Unknown User'), NULL) AS ValidationIssuedByName,
                                        CONCAT(u1.country_code, '', u1.mobile_number) AS ValidationRequestedByMobileNumber,
                                        CONCAT(u2.country_code, '', u2.mobile_number) AS ValidationRejectedByMobileNumber,
                                        CONCAT(u3.country_code, '', u3.mobile_number) AS ValidationApprovedByMobileNumber,
                                        CONCAT(u4.country_code, '', u4.mobile_number) AS ValidationIssuedByMobileNumber,
                                        (SELECT pwa.lat FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @RequestedStatus AND pwa.status = @Status LIMIT 1) AS ValidationRequestedLatitude,
										(SELECT pwa.long FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @RequestedStatus AND pwa.status = @Status LIMIT 1) AS ValidationRequestedLongitude,
										(SELECT pwa.lat FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @IssuedStatus AND pwa.status = @Status LIMIT 1) AS ValidationIssuedLatitude,
										(SELECT pwa.long FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @IssuedStatus AND pwa.status = @Status LIMIT 1) AS ValidationIssuedLongitude,
										(SELECT pwa.lat FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @ApprovedStatus AND pwa.status = @Status LIMIT 1) AS ValidationApprovedLatitude,
										(SELECT pwa.long FROM permit_to_work_activity pwa WHERE pwa.ptw_id = pv.ptw_id AND pwa.ptw_validation_id = pv.id
											AND pwa.ptw_activity_status = @ApprovedStatus AND pwa.status = @Status LIMIT 1) AS ValidationApprovedLongitude
                                        FROM ptw_validations pv
                                        LEFT JOIN users u1 ON pv.requested_by = u1.id
                                        LEFT JOIN users u2 ON pv.rejected_by = u2.id
                                        LEFT JOIN users u3 ON pv.approved_by = u3.id
                                        LEFT JOIN users u4 ON pv.issued_by = u4.id
                                        WHERE pv.ptw_id = @PermitId 
                                        AND ( @ExtensionRequestedDate IS NULL 
                                        OR DATE(pv.created_on) = DATE(@ExtensionRequestedDate))
                                        ORDER BY pv.created_on DESC";

                // Activity statuses are passed as enum member names through ToString, so
                // ptw_activity_status is compared against names, not integers; renaming those
                // WorkPermitStatus members changes what matches.
                var parameters = new
                {
                    PermitId = permitId,
                    ExtensionRequestedDate = extensionRequestedDate,
                    RequestedStatus = WorkPermitStatus.ValidationRequested.ToString(),
                    IssuedStatus = WorkPermitStatus.ValidationIssued.ToString(),
                    ApprovedStatus = WorkPermitStatus.ValidationApproved.ToString(),
                    Status = (int)RecordStatus.Active,
                };
                isOpened = OpenConnection();
                // The ORDER BY makes FirstOrDefault return the most recently created validation,
                // or null when none qualifies.
                var result = await _conn.QueryAsync<PtwValidationDBO>(sql, parameters);
                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the involved-user rows of a permit, joined to users for the display name. The
        /// inner join drops rows whose user is missing, and both the involvement and the user must
        /// have active status.
        /// </summary>
        public List<PtwUsersInvolved> GetUsersInvolvedByPtwId(int permitId, DateTime? requestedDate = default)
        {
            var isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder(@"SELECT 
                                                                 pt.id AS Id,
                                                                 pt.user_id AS UserId,
	                                                             u.display_name AS UserDisplayName,
                                                                 pt.validation_id AS ValidationId
                                                            FROM ptw_users_involved AS pt
                                                            JOIN users AS u ON u.id = pt.user_id
                                                            WHERE pt.ptw_id = @PermitId AND pt.status = @Status AND u.status = @Status");

                // The date filter is appended only when a date is supplied and keeps rows whose
                // created_on falls on the same calendar date; without a date, rows from every date
                // are returned.
                if (requestedDate.HasValue && requestedDate.HasValue)
                {
                    sql.Append(" AND DATE(created_on) = DATE(@RequestedDate)");
                }

                var param = new
                {
                    PermitId = permitId,
                    RequestedDate = requestedDate,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                return _conn.Query<PtwUsersInvolved>(sql.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads the same ptw_users_involved table but keeps only rows with a worker_name,
        /// returning the stored name and phone fields instead of joining users.
        /// </summary>
        public List<PtwUsersInvolved> GetOtherUsersInvolvedByPtwId(int permitId, DateTime? requestedDate = default)
        {
            var isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder(@"SELECT
                                                                 id AS Id,
                                                                 worker_name AS WorkerName,
                                                                 country_code AS CountryCode,
                                                                 mobile_number as MobileNumber,
                                                                 validation_id AS ValidationId
                                                            FROM ptw_users_involved 
                                                            WHERE ptw_id = @PermitId AND status = @Status ");

                if (requestedDate.HasValue && requestedDate.HasValue)
                {
                    sql.Append(" AND DATE(created_on) = DATE(@RequestedDate)");
                }
                // This clause is appended after the optional date filter and ends the statement
                // with a semicolon, so any further condition must be added before this line.
                sql.Append(" AND worker_name IS NOT NULL;");
                var param = new
                {
                    PermitId = permitId,
                    RequestedDate = requestedDate,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();
                return _conn.Query<PtwUsersInvolved>(sql.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts a validation request and returns its new id. SELECT LAST_INSERT_ID() runs in the
        /// same batch on the same connection, so it reports this insert's key. Dapper binds
        /// parameters from the validation object's properties by name, so PtwId, RequestedBy,
        /// RequestedOn, PtwPreviousData, PtwData, CreatedOn, CreatedBy, IssuerAssignedTo and
        /// ApproverAssignedTo must be set; other columns are left to the table.
        /// </summary>
        public int CreatePtwValidation(PtwValidationDBO validation)
        {
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO ptw_validations(ptw_id, requested_by, requested_on, ptw_previous_data, ptw_data, created_on,Created_by, issuer_assigned_to, approver_assigned_to)
                         VALUES(@PtwId, @RequestedBy, @RequestedOn, @PtwPreviousData, @PtwData, @CreatedOn, @CreatedBy, @IssuerAssignedTo, @ApproverAssignedTo);
                         SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, validation);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads the permit fields the validation flow compares, scoped to the organisation and
        /// active status. The checks row is LEFT JOINed, so PermitToWorkChecksString is null when
        /// the permit has no checks. If several checks rows exist, FirstOrDefault takes whichever
        /// row comes first.
        /// </summary>
        public PermitToWorkValidationDBO GetWorkPermitDataByPermitId(int permitId, int orgId)
        {
            var isOpened = false;
            try
            {
                var sql = @"SELECT ptw.id AS Id,
                                        ptw.company_id AS CompanyId,
		                                ptw.site_id AS SiteId,
		                                ptw.work_location AS WorkLocation,
                                        ptw.scope_of_work AS ScopeOfWork,
		                                ptw.ptw_start_date AS PermitToWorkStartDate,
		                                ptw.ptw_end_date AS PermitToWorkEndDate,
                                        ptw.ptw_start_time AS PtwStartTime,
                                        ptw.ptw_end_time AS PtwEndTime,
		                                ptw.no_of_workers AS NoOfWorkers,
		                                ptw.tools_used AS ToolsUsed,
		                                ptw.work_description AS WorkDescription,
		                                ptw.reference_permit_no AS ReferencePermitNumber,
                                        ptwc.permit_to_work_checks AS PermitToWorkChecksString,
		                                ptw.status AS Status
                                        FROM permit_to_work ptw
                                        LEFT JOIN ptw_checks ptwc ON ptw.id = ptwc.permit_to_work_id
                                        WHERE ptw.id = @PermitId AND ptw.organisation_id = @OrganisationId AND ptw.status = @Status;";
                var param = new
                {
                    OrganisationId = orgId,
                    PermitId = permitId,
                    Status = (int)RecordStatus.Active,
                };
                isOpened = OpenConnection();
                var response=_conn.Query<PermitToWorkValidationDBO>(sql, param).FirstOrDefault();
                return response;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the status of a permit to work with optimistic locking to prevent concurrent modification.
        /// This method updates the permit status and increments the ptw_version only if the version matches.
        /// Build complete SQL with optional WHERE clause for version check
        /// </summary>
        /// <param name="permitId">The ID of the permit to update.</param>
        /// <param name="status">The new status to set for the permit.</param>
        /// <param name="permitToWork">The permit data containing the ptw version for optimistic locking.</param>
        /// <returns>The number of affected rows (should be 1 if successful, 0 if version conflict detected).</returns>
        public int UpdatePermitToWorkStatusDetails(int permitId, WorkPermitStatus status, PermitToWorkValidationDBO permitToWork)
        {
            // The version condition gives optimistic locking. Example: with stored ptw_version 3,
            // a caller passing 3 updates the row, bumps the version to 4 and gets 1; a second
            // caller still passing 3 then gets 0. Dapper sends the WorkPermitStatus enum as its
            // underlying integer, and status_updated_on is recorded in UTC.
            string sql = @"UPDATE permit_to_work 
                        SET ptw_status = @Status, 
                        ptw_version = ptw_version + 1,
                        status_updated_on = @StatusUpdatedOn
                        WHERE id = @PermitId
                          AND status = 1
                          AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";
                // PtwVersion is null when permitToWork or its version is null, which makes the
                // version test pass and the update unconditional for an active permit.
                var param = new
                {
                    Status = status,
                    PermitId = permitId,
                    StatusUpdatedOn = DateTime.UtcNow,
                    PtwVersion = permitToWork?.PtwVersion
                };

            // No OpenConnection or CloseConnection call is made here, so the statement runs on
            // _conn in whatever state the caller left it. A result of 0 means the permit is
            // missing, inactive or at a different version.
            return _conn.Execute(sql, param);
        }

        /// <summary>
        /// Retrieves a list of organisation IDs where auto-close is enabled.
        /// </summary>
        /// <returns>A list of organisation IDs with auto-close enabled.</returns>
        public List<int> GetOrganisationsWithAutoCloseEnabled()
        {
            var isOpened = false;
            try
            {
                // Compares enable_auto_close against the integer value of
                // OrganisationPreference.Enable and returns one organisation id per matching
                // preference row, or an empty list when no row matches.
                var sql = @"SELECT organisation_id FROM ptw_organisation_preference WHERE enable_auto_close = @EnableAutoClose";
                var param = new
                {
                    EnableAutoClose = (int)OrganisationPreference.Enable,
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

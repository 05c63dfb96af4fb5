/*
 * Reads and updates the permit-to-work tables with Dapper: organisation preferences, user job
 * designations, permits whose date window covers a given day, tertiary extension records and the
 * latest validation row of a permit. Every method follows the same pattern. It builds the SQL,
 * calls the base class's OpenConnection and keeps the flag it returns, runs one or more Dapper
 * calls on the shared _conn, and hands the flag to CloseConnection in a finally block, so that
 * step runs even when a query throws. Two preference lookups return plain lists of organisation
 * ids. These match the orgIds lists that the permit queries expand into an IN clause.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Returns every row of ptw_organisation_preference, with no filter. The daily-summary mail
        /// column is not selected, so EnablePtwDailySummaryMail keeps the model's default value in
        /// these results.
        /// </summary>
        public List<PtwOrganisationPreference> GetAllOrganisationPreferences()
        {
            // The flag from OpenConnection is passed unchanged to CloseConnection in the finally
            // block. Starting at false means a throw before OpenConnection runs still hands
            // CloseConnection a defined value.
            bool isClose = false;

            try
            {
                string query = @" SELECT 
                                organisation_id AS OrganisationId,
                                enable_auto_close AS EnableAutoClose,
                                enable_auto_updates AS EnableAutoUpdates,
                                enable_auto_suspend AS EnableAutoSuspend,
                                ptw_preferences AS PtwPreferences
                            FROM  ptw_organisation_preference;";

                isClose = OpenConnection();

                // ToList turns the Dapper result into the List the signature promises, and it runs
                // before the finally block reaches CloseConnection.
                return _conn.Query<PtwOrganisationPreference>(query).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Like GetAllOrganisationPreferences, but it also selects the daily-summary flag and keeps
        /// only the rows where that flag equals OrganisationPreference.Enable.
        /// </summary>
        public List<PtwOrganisationPreference> GetOrganisationPreferencesWithDailySummaryEnabled()
        {
            bool isClose = false;

            try
            {
                string query = @" SELECT
                                organisation_id AS OrganisationId,
                                enable_auto_close AS EnableAutoClose,
                                enable_auto_updates AS EnableAutoUpdates,
                                enable_auto_suspend AS EnableAutoSuspend,
                                enable_ptw_daily_summary_mail AS EnablePtwDailySummaryMail,
                                ptw_preferences AS PtwPreferences
                            FROM ptw_organisation_preference
                            WHERE enable_ptw_daily_summary_mail = @Enabled;";

                // The enum value is sent as a Dapper parameter, so the column is compared with
                // whatever value OrganisationPreference.Enable carries.
                var model = new { Enabled = OrganisationPreference.Enable };

                isClose = OpenConnection();

                return _conn.Query<PtwOrganisationPreference>(query, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns just the organisation ids whose enable_auto_updates equals
        /// OrganisationPreference.Enable. When no organisation matches, the list is empty rather
        /// than null.
        /// </summary>
        public List<int> GetOrganisationsWithAutoUpdatesEnabled()
        {
            bool isClose = false;

            try
            {
                string cmd = @"SELECT organisation_id FROM ptw_organisation_preference WHERE enable_auto_updates = @EnableAutoUpdate";

                var model = new { EnableAutoUpdate = OrganisationPreference.Enable };

                isClose = OpenConnection();

                return _conn.Query<int>(cmd, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Same shape as GetOrganisationsWithAutoUpdatesEnabled, but it filters on
        /// enable_auto_suspend instead.
        /// </summary>
        public List<int> GetOrganisationsWithTemporarySuspensionIsEnabled()
        {
            bool isClose = false;

            try
            {
                string cmd = @"SELECT organisation_id FROM ptw_organisation_preference WHERE enable_auto_suspend = @EnableAutoSuspend";

                var model = new { EnableAutoSuspend = OrganisationPreference.Enable };

                isClose = OpenConnection();

                return _conn.Query<int>(cmd, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns full permit rows whose ptw_status is in the fixed status list below, for the
        /// given organisations, where the date window covers currentDateString. Only the date
        /// string appears in the SQL; the time and date-time strings are carried in the parameter
        /// object.
        /// </summary>
        public List<PermitToWorkDBO> GetPermitToWorkWithSomeStatusEndDateExceedingCurrentDate(string currentDateString, string currentTimeString, string currentDateTimeString, List<int> orgIds)
        {
            bool isClose = false;

            try
            {
                // The window test is start date <= day < end date, and the database casts the date
                // string itself. For example, a permit starting on the given day and ending the
                // next day matches. A permit whose end date equals the given day does not, because
                // the end comparison is strict.
                string query = @"SELECT id AS Id,
                                        organisation_id AS OrganisationId,
                                        company_id AS CompanyId,
                                        site_id AS SiteId,
                                        ptw_uid AS PermitToWorkUId,
                                        work_location AS WorkLocation,
                                        scope_of_work AS ScopeOfWork,
                                        ptw_start_date AS PermitToWorkStartDate,
                                        ptw_end_date AS PermitToWorkEndDate,
                                        ptw_start_time AS PtwStartTime,
                                        ptw_end_time AS PtwEndTime,
                                        no_of_workers AS NoOfWorkers,
                                        tools_used AS ToolsUsed,
                                        work_description AS WorkDescription,
                                        reference_permit_no AS ReferencePermitNumber,
                                        requested_by AS RequestedBy,
                                        requested_on AS RequestedOn,
                                        issued_on AS IssuedOn,
                                        issued_by AS IssuedBy,
                                        approved_by AS ApprovedBy,
                                        status AS Status,
                                        approved_on AS ApprovedOn,
                                        ptw_status AS PermitToWorkStatus,
                                        ptw_version AS PtwVersion,
                                        created_on AS CreatedOn,
                                        created_by AS CreatedBy,
                                        modified_on AS ModifiedOn,
                                        modified_by AS ModifiedBy,
                                        reviewed_by AS ReviewedBy,
                                        reviewed_on AS ReviewedOn,
                                        status_updated_on AS StatusUpdatedOn,
                                        latest_extension_uid AS LatestExtensionUid,
                                        is_uninterrupted_work AS IsUnInterruptedWork
                                        FROM permit_to_work 
                                        WHERE ptw_status IN @PtwStatus
                                            AND ptw_start_date <= CAST(@CurrentDateString AS DATE)
                                            AND ptw_end_date > CAST(@CurrentDateString AS DATE)
                                            AND organisation_id IN @OrgIds";

                isClose = OpenConnection();

                // Dapper expands both the PtwStatus list and orgIds into parameter lists for the
                // two IN clauses. The status numbers are used as they stand.
                var model = new
                {
                    PtwStatus = new List<int> { 4, 9, 10, 12, 18, 8, 14, 17 },
                    CurrentDateString = currentDateString,
                    CurrentTimeString = currentTimeString,
                    CurrentDateTimeString = currentDateTimeString,
                    Status = 1,
                    OrgIds = orgIds
                };

                // The OR keeps a true flag from the first OpenConnection call, so CloseConnection
                // still receives it even if this second call returns false.
                isClose |= OpenConnection();

                return _conn.Query<PermitToWorkDBO>(query, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Uses the same SQL and date window as
        /// GetPermitToWorkWithSomeStatusEndDateExceedingCurrentDate. Only the status list below
        /// differs, so the two methods return disjoint sets except for the statuses that both lists
        /// share.
        /// </summary>
        public List<PermitToWorkDBO> GetPtwExceedingEndTimeWithoutFinalStatus(string currentDateString, string currentTimeString, string currentDateTimeString, List<int> orgIds)
        {
            bool isClose = false;

            try
            {
                string query = @"SELECT id AS Id,
                                        organisation_id AS OrganisationId,
                                        company_id AS CompanyId,
                                        site_id AS SiteId,
                                        ptw_uid AS PermitToWorkUId,
                                        work_location AS WorkLocation,
                                        scope_of_work AS ScopeOfWork,
                                        ptw_start_date AS PermitToWorkStartDate,
                                        ptw_end_date AS PermitToWorkEndDate,
                                        ptw_start_time AS PtwStartTime,
                                        ptw_end_time AS PtwEndTime,
                                        no_of_workers AS NoOfWorkers,
                                        tools_used AS ToolsUsed,
                                        work_description AS WorkDescription,
                                        reference_permit_no AS ReferencePermitNumber,
                                        requested_by AS RequestedBy,
                                        requested_on AS RequestedOn,
                                        issued_on AS IssuedOn,
                                        issued_by AS IssuedBy,
                                        approved_by AS ApprovedBy,
                                        status AS Status,
                                        approved_on AS ApprovedOn,
                                        ptw_status AS PermitToWorkStatus,
                                        ptw_version AS PtwVersion,
                                        created_on AS CreatedOn,
                                        created_by AS CreatedBy,
                                        modified_on AS ModifiedOn,
                                        modified_by AS ModifiedBy,
                                        reviewed_by AS ReviewedBy,
                                        reviewed_on AS ReviewedOn,
                                        status_updated_on AS StatusUpdatedOn,
                                        latest_extension_uid AS LatestExtensionUid,
                                        is_uninterrupted_work AS IsUnInterruptedWork
                                        FROM permit_to_work 
                                        WHERE ptw_status IN @PtwStatus
                                            AND ptw_start_date <= CAST(@CurrentDateString AS DATE)
                                            AND ptw_end_date > CAST(@CurrentDateString AS DATE)
                                            AND organisation_id IN @OrgIds";

                isClose = OpenConnection();

                // This status list shares 14 and 17 with the previous method's list. A permit in
                // either of those statuses is returned by both methods.
                var model = new
                {
                    PtwStatus = new List<int> { 3, 2, 1, 14, 17 },
                    CurrentDateString = currentDateString,
                    CurrentTimeString = currentTimeString,
                    CurrentDateTimeString = currentDateTimeString,
                    Status = 1,
                    OrgIds = orgIds
                };

                isClose |= OpenConnection();

                return _conn.Query<PermitToWorkDBO>(query, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns a narrower column set for permits in exactly the ExtApproved status, for the
        /// given organisations, using the same start &lt;= day &lt; end date window. Columns that
        /// are not selected, such as the requested, issued and approved fields, stay at the model's
        /// default values.
        /// </summary>
        public List<PermitToWorkDBO> GetExtensionApprovedPermitToWorkEndTimeExceedingCurrentTime(string currentDateString, string currentTimeString, List<int> orgIds)
        {
            bool isClose = false;

            try
            {
                string query = @"SELECT p.id AS Id,
                                        p.organisation_id AS OrganisationId,
                                        p.company_id AS CompanyId,
		                                p.site_id AS SiteId,
		                                p.ptw_uid AS PermitToWorkUId,
		                                p.work_location AS WorkLocation,
                                        p.scope_of_work AS ScopeOfWork,
		                                p.ptw_start_date AS PermitToWorkStartDate,
		                                p.ptw_end_date AS PermitToWorkEndDate,
                                        p.ptw_start_time AS PtwStartTime,
                                        p.ptw_end_time AS PtwEndTime,
		                                p.no_of_workers AS NoOfWorkers,
		                                p.tools_used AS ToolsUsed,
		                                p.work_description AS WorkDescription,
		                                p.reference_permit_no AS ReferencePermitNumber,
                                        p.ptw_status AS PermitToWorkStatus,
                                        p.ptw_version AS PtwVersion,
                                        p.status_updated_on AS StatusUpdatedOn,
                                        p.latest_extension_uid AS LatestExtensionUid,
                                        p.is_uninterrupted_work AS IsUnInterruptedWork
                                        FROM permit_to_work AS p
                                        WHERE p.ptw_status = @PtwStatus
                                        AND p.ptw_start_date <= CAST(@CurrentDateString AS DATE)
                                        AND p.ptw_end_date > CAST(@CurrentDateString AS DATE)
                                        AND p.organisation_id IN @OrgIds";

                isClose = OpenConnection();

                // The enum is cast to int, so the single-value equality compares against the
                // stored numeric status.
                var model = new
                {
                    PtwStatus = (int)WorkPermitStatus.ExtApproved,
                    CurrentDateString = currentDateString,
                    Status = 1,
                    OrgIds = orgIds
                };

                isClose |= OpenConnection();

                return _conn.Query<PermitToWorkDBO>(query, model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns every ptw_tertiary_status_users row belonging to the listed permit ids. Each row
        /// is joined to its permit, which adds that permit's start date, start time and
        /// uninterrupted-work flag. The inner join drops tertiary rows whose ptw_id has no matching
        /// permit.
        /// </summary>
        public List<PTWTertiaryStatusUpdateDTO> GetTertiaryExtensionApprovedRecords(List<int> ptwIds)
        {
            bool isClose = false;

            try
            {
                string cmd = @"SELECT tsu.id AS Id,
                                       tsu.ptw_id AS PtwId,
                                       tsu.extension_uid AS ExtensionUid,
                                       tsu.user_id AS UserId,
                                       tsu.company_id AS CompanyId,
                                       tsu.status AS Status,
                                       tsu.created_on AS CreatedOn,
                                       tsu.created_by AS CreatedBy,
                                       tsu.duration AS Duration,
                                       tsu.rejection_reason AS RejectionReason,
                                       tsu.modified_on AS ModifiedOn,
                                       tsu.modified_by AS ModifiedBy,
                                       tsu.ptw_end_date AS PtwEndDate,
                                       tsu.ptw_end_time AS PtwEndTime,
                                       ptw.ptw_start_date AS StartDate,
                                       ptw.ptw_start_time AS StartTime,
                                       ptw.is_uninterrupted_work AS IsUnInterruptedWork
                                FROM ptw_tertiary_status_users AS tsu
                                INNER JOIN permit_to_work AS ptw ON ptw.id = tsu.ptw_id
                                WHERE tsu.ptw_id IN @PermitIds;";

                var param = new { PermitIds = ptwIds, Status = PTWTertiaryStatus.ExtReviewed.ToString() };

                isClose = OpenConnection();

                return _conn.Query<PTWTertiaryStatusUpdateDTO>(cmd, param).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Sets a permit's status, bumps its version and stamps the modifier and time. It returns
        /// the number of rows changed, which is 0 when the WHERE clause matches nothing.
        /// </summary>
        public int UpdatePtwUsingValidationStatus(PermitToWorkDBO permitToWork)
        {
            bool isClose = false;

            try
            {
                StringBuilder cmd = new StringBuilder();
                // The version is incremented inside the same statement, so it advances by exactly
                // one on each successful update. status_updated_on receives the same ModifiedOn
                // value as modified_on.
                cmd.Append(@"UPDATE permit_to_work ptw
                            SET ptw.ptw_status = @PtwStatus,
                                ptw.ptw_version = ptw.ptw_version + 1,
                                ptw.modified_by = @ModifiedBy,
                                ptw.modified_on = @ModifiedOn,
                                ptw.status_updated_on = @ModifiedOn ");

                // The version test makes the update conditional. If the caller read version 3 and
                // passes 3, the row is updated to 4 and 1 is returned. If another write already
                // moved it to 4, the row is left alone and 0 is returned. A null PtwVersion skips
                // this check. The id, organisation and status = 1 conditions must all hold as
                // well.
                cmd.Append(@" WHERE ptw.id = @Id AND ptw.organisation_id = @OrganisationId AND ptw.status = 1 AND (@PtwVersion IS NULL OR ptw.ptw_version = @PtwVersion);");

                var model = new
                {
                    PtwStatus = (int)permitToWork.PermitToWorkStatus,
                    ModifiedBy = permitToWork.ModifiedBy,
                    ModifiedOn = permitToWork.ModifiedOn,
                    Id = permitToWork.Id,
                    OrganisationId = permitToWork.OrganisationId,
                    IssuerAssignedTo = permitToWork.IssuerAssignedTo,
                    ApproverAssignedTo = permitToWork.ApproverAssignedTo,
                    PtwVersion = permitToWork.PtwVersion
                };

                isClose = OpenConnection();

                return _conn.Execute(cmd.ToString(), model);
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Updates only the most recently created ptw_validations row of a permit. The SET list is
        /// assembled from the new status, the status it is replacing and which assignees are
        /// provided. It returns the affected row count, which is at most 1 because of the LIMIT.
        /// </summary>
        public int UpdatePtwValidationStatus(PtwValidationDBO ptwValidation, WorkPermitStatus existingPtwStatus)
        {
            bool isClose = false;

            try
            {
                StringBuilder builder = new StringBuilder();

                builder.Append(@"UPDATE ptw_validations pv
                         SET pv.validation_status = @PtwStatus,
                            pv.rejection_reason = @RejectionReason,
                            pv.updated_by = @UpdatedBy,
                            pv.updated_on = @UpdatedOn");

                // Every optional fragment starts with a comma, so it attaches to the SET list
                // already built. A null assignee leaves that column's current value untouched
                // instead of clearing it.
                if (ptwValidation.IssuerAssignedTo != null)
                {
                    builder.Append(", pv.issuer_assigned_to = @IssuerAssignedTo");
                }

                if (ptwValidation.ApproverAssignedTo != null)
                {
                    builder.Append(", pv.approver_assigned_to = @ApproverAssignedTo");
                }

                // Issuer fields are stamped only on a transition into ValidationIssued. If
                // existingPtwStatus is already ValidationIssued, saving again keeps the original
                // issued_by and issued_on.
                if (existingPtwStatus != ptwValidation.ValidationStatus && ptwValidation.ValidationStatus == WorkPermitStatus.ValidationIssued)
                {
                    builder.Append(@", pv.issued_by = @UpdatedBy,
                                    pv.issued_on = @UpdatedOn ");
                }

                // The same transition rule applies to approval. approved_by and approved_on are
                // set only when the status changes into ValidationApproved.
                if (existingPtwStatus != ptwValidation.ValidationStatus && ptwValidation.ValidationStatus == WorkPermitStatus.ValidationApproved)
                {
                    builder.Append(@", pv.approved_by = @UpdatedBy,
                                    pv.approved_on = @UpdatedOn ");
                }

                // Rejection has no transition check. It runs on every save with
                // ValidationRejected, clearing the request, issue and approval stamps and
                // recording the rejecter and time.
                if (ptwValidation.ValidationStatus == WorkPermitStatus.ValidationRejected)
                {
                    builder.Append(@", pv.issued_by = NULL,
                            pv.issued_on = NULL,
                            pv.approved_by = NULL,
                            pv.approved_on = NULL,
                            pv.requested_by = NULL,
                            pv.requested_on = NULL,
                            pv.rejected_by = @UpdatedBy,
                            pv.rejected_on = @UpdatedOn ");
                }

                // The ORDER BY with LIMIT 1 restricts the update to the newest validation row of
                // the permit, leaving older rows as they were. The leading space separates WHERE
                // from the last SET fragment.
                builder.Append(@" WHERE pv.ptw_id = @PtwId
                                ORDER BY pv.created_on DESC LIMIT 1");

                var model = new
                {
                    PtwStatus = (int)ptwValidation.ValidationStatus,
                    PtwId = ptwValidation.PtwId,
                    RejectionReason = ptwValidation.RejectionReason,
                    UpdatedBy = ptwValidation.UpdatedBy,
                    UpdatedOn = ptwValidation.UpdatedOn,
                    IssuerAssignedTo = ptwValidation.IssuerAssignedTo,
                    ApproverAssignedTo = ptwValidation.ApproverAssignedTo
                };

                isClose = OpenConnection();

                return _conn.Execute(builder.ToString(), model);
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns user, job designation and organisation triples. A null jobId returns all rows;
        /// otherwise only rows for that designation are returned.
        /// </summary>
        public List<PtwUserJobDesignationDBO> GetAllUserJobDesignation(PTWJobDesignation? jobId = null)
        {
            bool isClose = false;

            try
            {
                StringBuilder builder = new StringBuilder();

                builder.Append(@"SELECT user_id AS UserId,
                                job_designation_id AS JobDesignationId,
                                organisation_id AS OrganisationId
                                FROM ptw_user_job_designations");

                // The WHERE clause is added only for a non-null jobId. The parameter object always
                // carries JobDesignation, but it is referenced only when this clause is present.
                if (jobId != null)
                {
                    builder.Append(@" WHERE job_designation_id = @JobDesignation");
                }

                var model = new
                {
                    JobDesignation = jobId
                };

                isClose = OpenConnection(); ;

                return _conn.Query<PtwUserJobDesignationDBO>(builder.ToString(), model).ToList();
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Returns the raw ptw_preferences text for one organisation as an object. ExecuteScalar
        /// takes the first column of the first row, so no matching row, or a NULL column, yields
        /// null.
        /// </summary>
        public object GetPtwOrganisationPreferences(int orgId)
        {
            bool isClose = false;

            try
            {
                string query = @"SELECT ptw_preferences FROM ptw_organisation_preference WHERE organisation_id = @OrgId;";

                var param = new { OrgId = orgId };

                isClose = OpenConnection();

                return _conn.ExecuteScalar<string>(query, param);
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Overwrites the whole ptw_preferences value for one organisation with the given text and
        /// returns the affected row count. It inserts nothing, so an organisation with no
        /// preference row gets 0.
        /// </summary>
        public int UpdateOrganisationPreferences(int orgId, string updatedPreferences)
        {
            bool isClose = false;

            try
            {
                string cmd = @"UPDATE ptw_organisation_preference 
                         SET ptw_preferences = @Preferences
                         WHERE organisation_id = @OrgId";

                var param = new { OrgId = orgId, Preferences = updatedPreferences };

                isClose = OpenConnection();

                return _conn.Execute(cmd, param);
            }
            finally
            {
                CloseConnection(isClose);
            }
        }

        /// <summary>
        /// Swaps the Approver and Reviewer designations in ptw_user_job_designations. Each approver
        /// row becomes Reviewer and each reviewer row becomes Approver. It returns the total number
        /// of rows changed across both loops.
        /// </summary>
        public int SwapJobDesignationIdsForApproverReviewer()
        {
            bool isClose = false;

            try
            {
                string approverCmd = @"SELECT user_id AS UserId, 
                                        job_designation_id AS JobDesignationId, 
                                        organisation_id AS OrganisationId
                                        FROM ptw_user_job_designations
                                        WHERE job_designation_id = @Approver";

                string reviewerCmd = @"SELECT user_id AS UserId, 
                                        job_designation_id AS JobDesignationId, 
                                        organisation_id AS OrganisationId
                                        FROM ptw_user_job_designations
                                        WHERE job_designation_id = @Reviewer";

                // One parameter object serves both SELECTs. Each query references only its own
                // designation, either Approver or Reviewer.
                var param = new
                {
                    Reviewer = PTWJobDesignation.Reviewer,
                    Approver = PTWJobDesignation.Approver
                };

                isClose = OpenConnection();

                // Both lists are read before any update runs. Without this ordering, rows just
                // turned from Approver into Reviewer would be read back as reviewers and flipped
                // back to Approver.
                var approvers = _conn.Query<PtwUserJobDesignationDBO>(approverCmd, param).ToList();

                var reviewers = _conn.Query<PtwUserJobDesignationDBO>(reviewerCmd, param).ToList();

                int affectedRecords = 0;

                // The SELECT text variables are reused for the UPDATE statements. Each update
                // targets one row by user, current designation and organisation.
                approverCmd = @"UPDATE ptw_user_job_designations
                                   SET job_designation_id = @Reviewer
                                   WHERE user_id = @UserId AND
                                   job_designation_id = @JobId AND 
                                   organisation_id = @OrgId";

                // One Execute per approver row. JobId is that row's current designation, which is
                // Approver, so only that row is rewritten to Reviewer.
                foreach (var user in approvers)
                {
                    var updateParam = new
                    {
                        Reviewer = PTWJobDesignation.Reviewer,
                        UserId = user.UserId,
                        JobId = user.JobDesignationId,
                        OrgId = user.OrganisationId
                    };

                    // Execute returns the rows matched by each statement, and the total adds those
                    // counts up. For example, 3 approver rows and 2 reviewer rows that all update
                    // give 5.
                    affectedRecords = affectedRecords + _conn.Execute(approverCmd, updateParam);
                }

                reviewerCmd = @"UPDATE ptw_user_job_designations
                                   SET job_designation_id = @Approver
                                   WHERE user_id = @UserId AND
                                   job_designation_id = @JobId AND 
                                   organisation_id = @OrgId";

                // The reviewer rows from the earlier read are now set to Approver. Their WHERE
                // clause uses the designation they had when read, which is Reviewer.
                foreach (var user in reviewers)
                {
                    var updateParam = new
                    {
                        Approver = PTWJobDesignation.Approver,
                        UserId = user.UserId,
                        JobId = user.JobDesignationId,
                        OrgId = user.OrganisationId
                    };

                    affectedRecords = affectedRecords + _conn.Execute(reviewerCmd, updateParam);
                }

                // The total includes both loops. When neither designation has any rows, both loops
                // are skipped and 0 is returned.
                return affectedRecords;
            }
            finally
            {
                CloseConnection(isClose);
            }
        }
    }
}

/*
 * Reads and writes risk assessment data in the database through Dapper on the shared _conn
 * connection that the base repository manages. Each method opens that connection, runs one SQL
 * statement or batch, and hands the flag from OpenConnection to CloseConnection in a finally
 * block, so this cleanup runs whether the query succeeds or throws. Two inserts return new row
 * ids, and three lookups resolve notification recipients as distinct user ids from role
 * assignments, organisation membership and module preferences. The rest read approver names,
 * assessments filtered by type and status, and a single assessment's details joined with its
 * related names.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Inserts one activity row from the DBO's properties, which Dapper binds by name, and
        /// returns the id of the new row.
        /// </summary>
        public int InsertActivityForRiskAssessmentType(RiskAssessmentActivityDBO activity)
        {
            // Stays false if OpenConnection throws, so the finally block still receives a defined
            // value.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The trailing MySQL LAST_INSERT_ID() reports the auto-increment id created by
                // this insert on this connection, and ExecuteScalar returns that first column of
                // the batch's result as the method's result.
                return _conn.ExecuteScalar<int>(@"INSERT INTO risk_assessment_activities
                    (
                    name,
                    organisation_id,
                    type_id,
                    created_by,
                    modified_by,
                    created_on,
                    modified_on,
                    status
                    )
                    VALUES
                    (
                    @Name,
                    @OrganisationId,
                    @TypeId,
                    @CreatedBy,
                    @ModifiedBy,
                    @CreatedOn,
                    @ModifiedOn,
                    @Status
                    ); SELECT LAST_INSERT_ID();", activity);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Links an existing activity to a risk assessment type by inserting a join row stamped as
        /// active, and returns the id of the new link row.
        /// </summary>
        public int MapActivityToRiskAssessmentType(int riskAssessmentTypeId, int activityId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // CurrentDate and CurrentUserId are each bound twice below, so created and
                // modified timestamps are identical (UTC) and the creator is also recorded as the
                // last modifier.
                var requestDto = new
                {
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    ActivityId = activityId,
                    CurrentDate = System.DateTime.UtcNow,
                    CurrentUserId = currentUserId,
                    Status = (int)RecordStatus.Active
                };
                // Like the activity insert, LAST_INSERT_ID() in the same batch yields the new link
                // row's id.
                return _conn.ExecuteScalar<int>(@"INSERT INTO risk_assessment_type_activities
                    (
                    risk_assessment_type_id,
                    risk_assessment_activity_id,
                    created_on,
                    created_by,
                    modified_on,
                    modified_by,
                    status
                    )
                    VALUES
                    (
                    @RiskAssessmentTypeId,
                    @ActivityId,
                    @CurrentDate,
                    @CurrentUserId,
                    @CurrentDate,
                    @CurrentUserId,
                    @Status
                    ); SELECT LAST_INSERT_ID();", requestDto);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the users to inform for a module and status in an organisation, as resolved from
        /// that status's preferences.
        /// </summary>
        public List<int> FetchInformToUserIdsFromPreference(
        int orgId,
        int moduleId,
        int statusId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var requestDto = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusId = statusId,
                    Status = (int)RecordStatus.Active,
                };

                // Recipients come from the preference's inform_to_mimeto_role_id, not its
                // mimeto_role_id, which FetchAdminIdsFromOrg uses. A user must hold that role in the
                // same organisation and have an active membership there. Preferences with no
                // inform-to role are excluded.
                var userIds = _conn.Query<int>(@"
                    SELECT u.id
                    FROM module_assigned_to_preferences pref
                    JOIN user_mimeto_role uar 
                        ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                        AND uar.org_id = pref.organisation_id
                    JOIN mimeto_roles ar 
                        ON ar.id = uar.mimeto_role_id
                    JOIN users u
                        ON u.id = uar.user_id
                    JOIN user_organisation uo
                        ON uo.user_id = uar.user_id 
                        AND uo.organisation_id = @OrgId
                    WHERE pref.organisation_id = @OrgId
                      AND pref.mimeto_module_id = @ModuleId
                      AND pref.status_id = @StatusId
                      AND pref.status = @Status
                      AND uo.status = @Status
                      AND uo.is_active = @Status
                      AND u.status = @Status
                      AND pref.inform_to_mimeto_role_id IS NOT NULL;",
                    requestDto,
                    buffered: true);

                // The joins can yield the same user more than once, for example when several
                // matching preferences point at roles the user holds, so duplicates are removed
                // while the first-seen order is kept.
                return userIds.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds a comma-separated list of display names of the users who have approved the given
        /// assessment, limited to an assessment in the given organisation.
        /// </summary>
        public string GetApprovedByNames(int organisationId, int riskAssessmentId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Status is passed as the enum itself; Dapper sends an enum as its underlying
                // numeric value.
                var requestDTO = new
                {
                    OrganisationId = organisationId,
                    RiskAssessmentId = riskAssessmentId,
                    Status = RecordStatus.Active
                };

                // Ordering by approver level, then sequence, fixes the name order; e.g. B (level
                // 1, sequence 1), A (level 1, sequence 2) and C (level 2, sequence 1) come out as
                // "B, A, C".
                string query = @"SELECT display_name 
                            FROM users u 
                            JOIN risk_assessment_approvers ra 
                            ON u.id = ra.user_id
                            JOIN risk_assessments r
                            ON r.id = ra.risk_assessment_id
                            AND r.organisation_id = @OrganisationId
                            WHERE ra.risk_assessment_id = @RiskAssessmentId
                            AND ra.is_approved = 1 
                            and ra.status = @Status
                            ORDER by 
                            ra.level_of_approver,
                            ra.sequence asc";

                var displayNames = _conn.Query<string>(query, requestDTO, buffered: true).ToList();

                // With no approved approvers the result is null, not an empty string, so callers
                // must handle null.
                return displayNames != null && displayNames.Any() ? string.Join(", ", displayNames) : null;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the active assessments of one type in an organisation; when riskAssessmentStatusId
        /// is null, every status is included.
        /// </summary>
        public async Task<List<RiskAssessmentByStatusResponseDto>> GetRiskAssessmentsByTypeIdAndStatusId(int orgId, int riskAssessmentTypeId, int? riskAssessmentStatusId = null)
        {
            var isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    RiskAssessmentStatusId = riskAssessmentStatusId,
                    Status = (int)RecordStatus.Active
                };
                // The inner joins drop any assessment whose type or status row is not active or
                // belongs to another organisation. Column aliases match the DTO's property names
                // so Dapper can map each row.
                const string sql = @"
                    SELECT ra.id                        AS RiskAssessmentId,
                           ra.uid                       AS RiskAssessmentUid,
                           ra.risk_assessment_type_id   AS RiskAssessmentTypeId,
                           ra.risk_assessment_status_id AS RiskAssessmentStatusId,
                           rat.name                     AS RiskAssessmentTypeName,
                           ras.name                     AS RiskAssessmentStatusName
                    FROM   risk_assessments AS ra
                           INNER JOIN risk_assessment_types AS rat
                                   ON rat.id = ra.risk_assessment_type_id
                                  AND rat.status = 1
                                  AND rat.organisation_id = ra.organisation_id
                           INNER JOIN risk_assessment_statuses AS ras
                                   ON ras.id = ra.risk_assessment_status_id
                                  AND ras.status = 1
                                  AND ras.organisation_id = ra.organisation_id
                    WHERE  ra.organisation_id = @OrgId
                           AND ra.risk_assessment_type_id = @RiskAssessmentTypeId
                           AND (@RiskAssessmentStatusId IS NULL 
                                OR ra.risk_assessment_status_id = @RiskAssessmentStatusId)
                           AND ra.status = @Status;";
                // The connection is opened only after the parameters and SQL are ready, just
                // before the query needs it.
                isOpened = OpenConnection();
                // The query is awaited and materialised into a list inside the try, so the
                // connection is still open while rows are read.
                return (await _conn.QueryAsync<RiskAssessmentByStatusResponseDto>(sql, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the users who hold the preference role for a module and status in an
        /// organisation, as opposed to the inform-to role used by
        /// FetchInformToUserIdsFromPreference.
        /// </summary>
        public List<int> FetchAdminIdsFromOrg(
        int orgId,
        int moduleId,
        int statusId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The status names are bound as parameters rather than written into the SQL text,
                // and the IN clause compares against both.
                var requestDto = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusId = statusId,
                    Status = (int)RecordStatus.Active,
                    Submitted = "Submitted",
                    Published = "Published",
                };
                // Roles here come from pref.mimeto_role_id. Only preferences whose status_name is
                // "Submitted" or "Published" count, on top of the status id match. Membership,
                // user and preference must all be active.
                var userIds = _conn.Query<int>(@"
                    SELECT u.id
                    FROM module_assigned_to_preferences pref
                    JOIN user_mimeto_role uar 
                        ON uar.mimeto_role_id = pref.mimeto_role_id 
                        AND uar.org_id = pref.organisation_id
                    JOIN mimeto_roles ar 
                        ON ar.id = uar.mimeto_role_id
                    JOIN users u
                        ON u.id = uar.user_id
                    JOIN user_organisation uo
                        ON uo.user_id = uar.user_id 
                        AND uo.organisation_id = @OrgId
                    WHERE pref.organisation_id = @OrgId
                      AND pref.mimeto_module_id = @ModuleId
                      AND pref.status_id = @StatusId
                      AND pref.status_name in (@Submitted, @Published)
                      AND pref.status = @Status
                      AND uo.status = @Status
                      AND uo.is_active = @Status
                      AND u.status = @Status;",
                    requestDto,
                    buffered: true);
                // As in the inform-to lookup, a user reached through several preference rows is
                // returned once.
                return userIds.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds active users of an organisation who hold any of the given roles there and, when
        /// siteId is given, are linked to that site.
        /// </summary>
        public async Task<List<int>> FetchUserIdsBasedOnMimetoRoleIds(int orgId, List<int> mimetoRoleIds, int? siteId = null)
        {
            bool isOpened = false;
            try
            {
                // Dapper expands MimetoRoleIds into an IN list. An empty list matches no rows, so no
                // users come back.
                var requestDTO = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    MimetoRoleIds = mimetoRoleIds,
                    Status = (int)RecordStatus.Active
                };
                // Each condition is an EXISTS test against the users table, so a user appears once
                // no matter how many roles, memberships or site links match, and no Distinct is
                // needed afterwards. A null @SiteId short-circuits the site test, leaving all
                // sites allowed.
                const string sql = @"
                    SELECT u.id
                    FROM users u
                    WHERE u.status = @Status

                    AND EXISTS (
                        SELECT 1
                        FROM user_organisation uo
                        WHERE uo.user_id = u.id
                          AND uo.organisation_id = @OrgId
                          AND uo.is_active = @Status
                          AND uo.status = @Status
                    )

                    AND EXISTS (
                        SELECT 1
                        FROM user_mimeto_role uar
                        WHERE uar.user_id = u.id
                          AND uar.org_id = @OrgId
                          AND uar.mimeto_role_id IN @MimetoRoleIds
                    )

                    AND (
                        @SiteId IS NULL
                        OR EXISTS (
                            SELECT 1
                            FROM incident_sites iss
                            WHERE iss.user_id = u.id
                              AND iss.incident_location_id = @SiteId
                        )
                    )";
                isOpened = OpenConnection();
                // ConfigureAwait(false) lets the continuation, including the finally block, run
                // without returning to the caller's synchronisation context.
                return (await _conn.QueryAsync<int>(sql, requestDTO).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one risk assessment with the names of its status, type, organisation, site,
        /// creator, department and company, or null when nothing matches.
        /// </summary>
        public RiskAssessmentResponseDTO GetHiraDetailsById(int orgId, int hiraId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var requestDto = new
                {
                    OrganisationId = orgId,
                    HiraId = hiraId,
                    Status = RecordStatus.Active
                };
                // LEFT JOINs keep the assessment when an optional related row is missing, leaving
                // that name null; site and company rows that are inactive also give a null name
                // because their filters sit in the ON clause. The type filter in WHERE instead
                // removes the whole row when the type is missing or inactive. The join on checks
                // selects no columns, but several active checks would repeat the row.
                var hiraDetail = _conn.Query<RiskAssessmentResponseDTO>(@"SELECT
                                     ra.id AS Id,
                                     ra.uid AS Uid,
                                     ra.organisation_id AS OrganisationId,
                                     ra.title AS Title,
                                     ra.document_number AS DocumentNumber,
                                     ra.department_id AS DepartmentId,
                                     d.name AS DepartmentName,
                                     ra.company_id AS CompanyId,
                                     pc.company_name AS CompanyName,
                                     org.organisation_name AS OrganisationName,
                                     ra.risk_assessment_type_id AS RiskAssessmentTypeId,
                                     ra.site_id AS SiteId,
                                     il.location_name AS SiteName,
                                     ra.next_revision_date AS NextRevisionDate,
                                     ra.revision_number AS RevisionNumber,
                                     ra.aspect_impact_risk_assessment_id AS AspectImpactId,
                                     ra.due_date AS DueDate,
                                     ra.risk_assessment_status_id AS RiskAssessmentStatusId,
                                     ras.name AS RiskAssessmentStatusName,
                                     rat.name AS RiskAssessmentTypeName,
                                     ra.status AS Status,
                                     ra.created_by AS CreatedBy,
                                     u.display_name AS CreatedByName,
                                     ra.modified_by AS ModifiedBy,
                                     ra.risk_score AS RiskScore,
                                     ra.created_on AS CreatedOn,
                                     ra.modified_on AS ModifiedOn
                                 FROM risk_assessments ra
                                 LEFT JOIN risk_assessment_checks racc 
                                    ON ra.id = racc.risk_assessment_id and racc.status = @Status
                                 LEFT JOIN risk_assessment_statuses ras 
                                    ON ra.risk_assessment_status_id = ras.id
                                 LEFT JOIN risk_assessment_types rat 
                                    ON ra.risk_assessment_type_id = rat.id
                                 LEFT JOIN organisations org ON ra.organisation_id = org.id
                                 LEFT JOIN incident_locations il ON ra.site_id = il.id AND
                                    il.status = @Status AND il.is_active = @Status
                                 LEFT JOIN users u ON ra.created_by = u.id
                                 LEFT JOIN departments d ON ra.department_id = d.id
                                 LEFT JOIN ptw_companies pc ON ra.company_id = pc.id AND 
                                    pc.status = @Status AND pc.is_active = @Status
                                 WHERE ra.organisation_id = @OrganisationId
                                 AND ra.id = @HiraId
                                 AND rat.status = @Status
                                 AND ra.status = @Status", requestDto, buffered: true).FirstOrDefault();
                // FirstOrDefault keeps only the first row when rows repeat and yields null when no
                // row matched.
                return hiraDetail;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

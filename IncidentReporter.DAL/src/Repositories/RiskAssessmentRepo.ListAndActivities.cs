/*
 * Reads and writes risk assessment data through Dapper on the shared _conn connection: attachments
 * for an entity, an organisation's active status list, a filtered, sorted and optionally paged
 * risk assessment list, and inserts of activities, sub-activities, checks and
 * activity/sub-activity links. Each method calls OpenConnection before its query and
 * CloseConnection in a finally block, passing along the flag OpenConnection returned. The list
 * query is assembled piece by piece in a StringBuilder. ReturnRiskAssessmentDBColumnName turns
 * client sort names into column expressions, and every filter value travels as a parameter. The
 * insert methods take the caller's IDbTransaction and run their statements inside it.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        #region Attachments

        /// <summary>
        /// Returns every attachment row whose entity_id and entity_type both match, with no status
        /// filter, and an empty list when nothing matches. Dapper sends the EntityType enum as its
        /// underlying integer value.
        /// </summary>
        public async Task<List<RiskAssessmentAttachmentDTO>> GetAttachmentsByEntityIdAndType(int entityId, EntityType entityType)
        {
            var isOpened = false;
            try
            {
                var wParam = new
                {
                    EntityId = entityId,
                    EntityType = entityType
                };

                isOpened = OpenConnection();

                // attachment_type is selected twice under two aliases, so both AttachmentTypeName
                // and AttachmentType on the DTO are filled from the same column; Dapper matches
                // columns to properties by alias.
                var query = @"SELECT a.id as Id, 
                                        a.entity_type as EntityType, 
                                        a.entity_id as EntityId,
                                        a.attachment_type as AttachmentTypeName,
                                        a.attachment_type AS AttachmentType,
                                        a.path as Path,
                                        a.created as Created,
                                        a.created_by as CreatedBy,
                                        a.file_name as FileName
                                 FROM attachments as a 
                                 WHERE a.entity_id=@EntityId and a.entity_type=@EntityType";

                var result = await _conn.QueryAsync<RiskAssessmentAttachmentDTO>(query, wParam);

                return result.ToList();
            }
            finally
            {
                // CloseConnection receives the flag OpenConnection returned, or false if an
                // exception was thrown before the connection was opened.
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Risk Assessment Statuses

        /// <summary>
        /// Lists only the organisation's statuses whose status equals RecordStatus.Active, in
        /// ascending position order; an organisation with none yields an empty list.
        /// </summary>
        public async Task<List<RiskAssessmentStatusDBO>> GetRiskAssessmentStatusesByOrganisationId(int organisationId)
        {
            var isOpened = false;
            try
            {
                var wParam = new
                {
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var query = @"SELECT 
                                     id AS Id,
                                     organisation_id AS OrganisationId,
                                     name AS Name,
                                     past_tense_name AS PastTenseName,
                                     status_description AS StatusDescription,
                                     status AS Status,
                                     position AS Position
                                 FROM risk_assessment_statuses
                                 WHERE organisation_id = @OrganisationId
                                 AND status = @Status
                                 ORDER BY position ASC";

                var result = await _conn.QueryAsync<RiskAssessmentStatusDBO>(query, wParam);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region Risk Assessment

        /// <summary>
        /// Builds one MySQL statement from the filter and runs it for organisation orgId. When
        /// PageNumber or PageLimit is positive, the result is one page plus the total number of
        /// matching rows; otherwise every matching row is returned and the total is the row count.
        /// filter must not be null because its members are read directly; riskFilter may be null
        /// and then adds no condition.
        /// </summary>
        public async Task<GetAllRiskAssessmentResponseDTO> GetAllRiskAssessments(int orgId, RiskAssessmentFilterDTO filter, RiskFilter riskFilter = null)
        {
            var isOpened = false;
            try
            {
                // Starts with an empty list and a zero total; both are replaced below once the
                // query runs.
                var riskAssessments = new GetAllRiskAssessmentResponseDTO()
                {
                    RiskAssessments = new List<RiskAssessmentResponseDTO>(),
                    TotalRecordCount = 0
                };

                var baseQuery = new StringBuilder();

                // Conditionally include SQL_CALC_FOUND_ROWS for paged query
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL keep count of how many rows would match
                    // without the LIMIT, and the trailing SELECT FOUND_ROWS() reads that count
                    // back. It is added only when a LIMIT will be appended, and both places use
                    // the same PageNumber/PageLimit test.
                    baseQuery.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    baseQuery.Append("SELECT ");
                }

                // Site and company joins put their status and is_active checks in the ON clause,
                // so an assessment with an inactive site or company is still returned, just with a
                // null SiteName or CompanyName. TaskCount is a per-row subquery counting every
                // task row for the assessment, whatever its status. PublishedDate is modified_on
                // only while the current status is named 'Publish', otherwise null.
                baseQuery.Append(@"ra.id AS Id,
                               ra.uid AS Uid,
                               ra.organisation_id AS OrganisationId,
                               org.organisation_name AS OrganisationName,
                               ra.title AS Title,
                               ra.document_number AS DocumentNumber,
                               ra.department_id AS DepartmentId,
                               d.name AS DepartmentName,
                               ra.company_id AS CompanyId,
                               c.company_name AS CompanyName,
                               ra.risk_assessment_type_id AS RiskAssessmentTypeId,
                               rat.name AS RiskAssessmentTypeName,
                               ra.site_id AS SiteId,
                               s.location_name AS SiteName,
                               ra.next_revision_date AS NextRevisionDate,
                               ra.revision_number AS RevisionNumber,
                               ra.risk_assessment_status_id AS RiskAssessmentStatusId,
                               ras.name AS RiskAssessmentStatusName,
                               ra.created_by AS CreatedBy,
                               u.display_name AS CreatedByName,
                               ra.modified_by AS ModifiedBy,
                               ra.created_on AS CreatedOn,
                               ra.modified_on AS ModifiedOn,
                               ra.risk_score AS RiskScore,
                               (SELECT COUNT(*) FROM risk_assessment_tasks rt WHERE rt.risk_assessment_id = ra.id) AS TaskCount,
                               ra.status AS Status,
                               CASE WHEN ras.name = 'Publish'  
                               THEN ra.modified_on END AS PublishedDate
                           FROM risk_assessments ra
                           LEFT JOIN organisations org ON ra.organisation_id = org.id
                           LEFT JOIN incident_locations s ON ra.site_id = s.id AND
                            s.status = @Status AND s.is_active = @Status
                           LEFT JOIN users u ON ra.created_by = u.id
                           LEFT JOIN departments d ON ra.department_id = d.id
                           LEFT JOIN ptw_companies c ON ra.company_id = c.id AND
                               c.status = @Status AND c.is_active = @Status
                           LEFT JOIN risk_assessment_statuses ras 
                           ON ra.risk_assessment_status_id = ras.id
                           LEFT JOIN risk_assessment_types rat 
                                ON ra.risk_assessment_type_id = rat.id ");

                // Keeps only the newest revision per risk assessment type. max_rev finds the
                // highest revision_number per type among the organisation's active rows, the
                // middle query finds the latest modified_on within that revision, and the join
                // keeps rows matching type, revision and that time. Example: type 4 with active
                // revisions 1 and 2, the latter modified at 09:00 and 10:00, keeps only the
                // revision-2 row from 10:00; two rows sharing the newest time would both be kept.
                if (filter.IsLatest)
                {
                    baseQuery.Append(@"
                        INNER JOIN (
                            SELECT ra1.risk_assessment_type_id,
                                   ra1.revision_number,
                                   MAX(ra1.modified_on) AS latest_modified
                            FROM risk_assessments ra1
                            INNER JOIN (
                                SELECT risk_assessment_type_id,
                                       MAX(revision_number) AS max_revision
                                FROM risk_assessments
                                WHERE organisation_id = @OrganisationId
                                AND status = @Status
                                GROUP BY risk_assessment_type_id
                            ) max_rev
                            ON ra1.risk_assessment_type_id = max_rev.risk_assessment_type_id
                            AND ra1.revision_number = max_rev.max_revision
                            WHERE ra1.organisation_id = @OrganisationId
                            AND ra1.status = @Status
                            GROUP BY ra1.risk_assessment_type_id, ra1.revision_number
                        ) latest_ra
                        ON ra.risk_assessment_type_id = latest_ra.risk_assessment_type_id
                        AND ra.revision_number = latest_ra.revision_number
                        AND ra.modified_on = latest_ra.latest_modified
                    ");
                }

                // Derived table raa lists the assessments where filter.UserId is a current pending
                // approver, looking only at active, unapproved approver rows. If the assessment
                // has any active LevelOne approver, the user must be one of those LevelOne
                // approvers; otherwise the user must sit at the lowest sequence among the
                // still-unapproved approvers. Example: no LevelOne rows and unapproved sequences 2
                // and 3, so only the user at sequence 2 matches. DISTINCT keeps one row per
                // assessment, so the LEFT JOIN does not duplicate results.
                if (filter.ShowPendingWithMe && filter.UserId != null)
                {
                    baseQuery.Append(@"
                        LEFT JOIN (
                            SELECT DISTINCT raa_outer.risk_assessment_id
                            FROM risk_assessment_approvers raa_outer
                            WHERE 
                                raa_outer.status = @Status
                                AND raa_outer.is_approved = FALSE
                                AND (
                                    -- Case 1: There is at least one LevelOne approver in this Risk Assessment
                                    (
                                        EXISTS (
                                            SELECT 1 
                                            FROM risk_assessment_approvers raa_lvl1
                                            WHERE raa_lvl1.risk_assessment_id = raa_outer.risk_assessment_id
                                              AND raa_lvl1.level_of_approver = 'LevelOne'
                                              AND raa_lvl1.status = @Status
                                        )
                                        AND raa_outer.level_of_approver = 'LevelOne'
                                        AND raa_outer.user_id = @UserId
                                    )
                                    OR
                                    -- Case 2: No LevelOne approver exists, so take the lowest sequence pending approvers
                                    (
                                        NOT EXISTS (
                                            SELECT 1 
                                            FROM risk_assessment_approvers raa_lvl1
                                            WHERE raa_lvl1.risk_assessment_id = raa_outer.risk_assessment_id
                                              AND raa_lvl1.level_of_approver = 'LevelOne'
                                              AND raa_lvl1.status = @Status
                                        )
                                        AND raa_outer.sequence = (
                                            SELECT MIN(sub.sequence)
                                            FROM risk_assessment_approvers sub
                                            WHERE sub.risk_assessment_id = raa_outer.risk_assessment_id
                                              AND sub.is_approved = FALSE
                                              AND sub.status = @Status
                                        )
                                        AND raa_outer.user_id = @UserId
                                    )
                                )
                        ) AS raa ON ra.id = raa.risk_assessment_id
                    ");
                }

                // These conditions are always applied. Testing rat.status in WHERE drops rows with
                // no matching risk assessment type, whose rat columns are null, even though rat is
                // LEFT JOINed.
                baseQuery.Append(" WHERE ra.status = @Status AND rat.status = @Status AND ra.organisation_id = @OrganisationId ");

                // Add PendingWithMe filter
                if (filter.ShowPendingWithMe && filter.UserId != null)
                {
                    // An assessment passes if raa found it for this user, or, with
                    // IsFallbackPendingUser set, if it has no active approvers at all and its
                    // status name is not 'Publish'. A null status name fails the <> test, so
                    // assessments without a status never pass through the fallback branch.
                    baseQuery.Append(" AND (raa.risk_assessment_id IS NOT NULL" +
                                    @" OR (@IsFallbackPendingUser = 1
                                        AND ras.name <> 'Publish'
                                        AND NOT EXISTS (
                                            SELECT 1 FROM risk_assessment_approvers raa_any
                                            WHERE raa_any.risk_assessment_id = ra.id
                                              AND raa_any.status = @Status))) ");
                }

                // Add Site Id Filter
                if (!filter.DisableSiteFiltering && filter.SiteId != null && filter.SiteId.Any())
                {
                    // Dapper expands a list parameter after IN into one placeholder per element,
                    // so SiteId [3, 7] becomes a two-item IN list. Each list filter is added only
                    // for a non-null, non-empty list, and the site filter is skipped entirely when
                    // DisableSiteFiltering is set.
                    baseQuery.Append(" AND ra.site_id IN @SiteId");
                }

                // Add Department Id Filter
                if (filter.DepartmentId != null && filter.DepartmentId.Any())
                {
                    baseQuery.Append(" AND ra.department_id IN @DepartmentId");
                }

                // Add Company Id Filter
                if (filter.CompanyId != null && filter.CompanyId.Any())
                {
                    baseQuery.Append(" AND ra.company_id IN @CompanyId");
                }
                // Add Risk Assessment Status Id Filter
                if (filter.RiskAssessmentStatusId != null && filter.RiskAssessmentStatusId.Any())
                {
                    baseQuery.Append(" AND ra.risk_assessment_status_id IN @RiskAssessmentStatusId");
                }

                // Add Risk Assessment Type Id Filter
                if (filter.RiskAssessmentTypeId != null && filter.RiskAssessmentTypeId.Any())
                {
                    baseQuery.Append(" AND ra.risk_assessment_type_id IN @RiskAssessmentTypeId");
                }

                // Add From Date filter
                if (filter.FromDate != null)
                {
                    // FromDate is sent as text with seconds precision, so fractional seconds are
                    // dropped before the >= comparison.
                    baseQuery.Append(" AND ra.created_on >= @FromDate");
                }

                // Add To Date filter
                if (filter.ToDate != null)
                {
                    // ToDate is widened in the parameters to one tick before the next day, so a
                    // ToDate at midnight includes everything created during that day.
                    baseQuery.Append(" AND ra.created_on <= @ToDate");
                }

                // High-risk means the score reached the type's own maximum limit: with a limit of
                // 15, scores 15 and 16 pass and 14 does not. Rows where either value is null are
                // excluded.
                if (riskFilter != null && riskFilter.HighRiskOnly)
                {
                    baseQuery.Append(" AND ra.risk_score IS NOT NULL");
                    baseQuery.Append(" AND rat.risk_score_max_limit IS NOT NULL");
                    baseQuery.Append(" AND ra.risk_score >= rat.risk_score_max_limit");
                }

                // Each column is matched with LIKE against the term wrapped in % on both sides, so
                // the term may appear anywhere in a value.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    baseQuery.Append(" AND (");
                    baseQuery.Append(" ra.title LIKE @SearchTerm");
                    baseQuery.Append(" OR ra.document_number LIKE @SearchTerm");
                    baseQuery.Append(" OR ra.uid LIKE @SearchTerm");
                    baseQuery.Append(" OR rat.name LIKE @SearchTerm");
                    baseQuery.Append(" OR ras.name LIKE @SearchTerm");
                    baseQuery.Append(" OR d.name LIKE @SearchTerm");
                    baseQuery.Append(" OR c.company_name LIKE @SearchTerm");
                    baseQuery.Append(" OR s.location_name LIKE @SearchTerm");
                    baseQuery.Append(" OR u.display_name LIKE @SearchTerm");
                    // Dates are searchable as text too: DATE_FORMAT renders them as a two-digit
                    // day, an abbreviated month name and a four-digit year joined by hyphens, so a
                    // term such as 'Mar' matches rows created or modified in March.
                    baseQuery.Append(" OR DATE_FORMAT(ra.created_on, '%d-%b-%Y') LIKE @SearchTerm");
                    baseQuery.Append(" OR DATE_FORMAT(ra.modified_on, '%d-%b-%Y') LIKE @SearchTerm");
                    baseQuery.Append(")");
                }

                // Sort columns and directions come from the client but never reach the SQL
                // verbatim: only the fixed expressions from ReturnRiskAssessmentDBColumnName and
                // the words ASC or DESC are concatenated.
                var orderClauses = new List<string>();
                if (filter.SortingColumn != null && filter.SortingOrder != null && filter.SortingOrder.Count > 0)
                {
                    for (int i = 0; i < filter.SortingOrder.Count; i++)
                    {
                        // SortingColumn and SortingOrder are paired by index, so SortingColumn[i]
                        // is sorted in direction SortingOrder[i]; the loop runs over the length of
                        // SortingOrder.
                        var col = ReturnRiskAssessmentDBColumnName(filter.SortingColumn[i]);
                        var ord = filter.SortingOrder[i].ToUpper();
                        // Any direction other than ASC or DESC after upper-casing, such as 'up',
                        // falls back to ASC.
                        if (ord != "ASC" && ord != "DESC") ord = "ASC";
                        // Unknown column names map to an empty string and are skipped, so a
                        // request naming only unknown columns gets the default order.
                        if (!string.IsNullOrWhiteSpace(col))
                        {
                            orderClauses.Add($"{col} {ord}");
                        }
                    }
                }
                if (orderClauses.Count > 0)
                {
                    baseQuery.Append(" ORDER BY " + string.Join(", ", orderClauses));
                }
                else
                {
                    // Default order is newest first by creation time.
                    baseQuery.Append(" ORDER BY ra.created_on DESC");
                }

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // MySQL reads LIMIT a, b as skip a rows and return b, so PageNumber is used as
                    // the row offset: PageNumber 20 with PageLimit 10 returns rows 21 to 30.
                    // FOUND_ROWS() comes right after this SELECT in the same batch so that it
                    // reports the count before the LIMIT.
                    baseQuery.Append(" LIMIT @PageNumber, @PageLimit;");
                    baseQuery.Append(" SELECT FOUND_ROWS();");
                }
                
                // One parameter object serves every variant of the query, and Dapper sends only
                // those the chosen SQL names. Status is the literal 1 compared against every
                // status and is_active column here. SearchTerm becomes '%%' when no term is given,
                // but the SQL references it only when a term was supplied.
                var wParam = new
                {
                    OrganisationId = orgId,
                    SiteId = filter.SiteId,
                    DepartmentId = filter.DepartmentId,
                    CompanyId = filter.CompanyId,
                    RiskAssessmentTypeId = filter.RiskAssessmentTypeId,
                    RiskAssessmentStatusId = filter.RiskAssessmentStatusId,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    Status = 1,
                    FromDate = filter.FromDate?.ToString("yyyy-MM-dd HH:mm:ss"),
                    ToDate = filter.ToDate.HasValue ? filter.ToDate.Value.AddDays(1).AddTicks(-1) : (DateTime?)null,
                    HiraTypeId = riskFilter?.HiraTypeId,
                    UserId = filter.UserId,
                    IsFallbackPendingUser = filter.IsFallbackPendingUser ? 1 : 0,
                    SearchTerm = "%" + filter.SearchTerm + "%"
                };


                // The connection is opened only once the SQL and parameters are fully built.
                isOpened = OpenConnection();
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    // The two result sets must be read in order: first the page rows, then the
                    // single FOUND_ROWS() value as the total. Single() expects exactly one count
                    // row.
                    var results = await _conn.QueryMultipleAsync(baseQuery.ToString(), wParam);
                    riskAssessments.RiskAssessments = results.Read<RiskAssessmentResponseDTO>().ToList();
                    riskAssessments.TotalRecordCount = results.Read<int>().Single();
                }
                else
                {
                    // For normal export mode: Use Query<T>(buffered: true)
                    riskAssessments.RiskAssessments = _conn.Query<RiskAssessmentResponseDTO>(
                        baseQuery.ToString(),
                        wParam,
                        buffered: true
                    ).ToList();

                    // Without paging every matching row has been loaded, so the total is simply
                    // the number of rows read.
                    riskAssessments.TotalRecordCount = riskAssessments.RiskAssessments.Count;

                }

                return riskAssessments;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Maps a client-facing sort name to the SQL expression for that column, using the table
        /// aliases of the GetAllRiskAssessments query. Matching is case-sensitive; any unlisted
        /// name, null included, returns an empty string that the caller skips.
        /// </summary>
        private string ReturnRiskAssessmentDBColumnName(string sortColumn)
        {

            switch (sortColumn)
            {
                case "Uid":
                    return "ra.uid";
                case "Title":
                    return "ra.title";
                case "DocumentNumber":
                    return "ra.document_number";
                case "RiskAssessmentStatusName":
                    return "ras.name";
                case "RiskAssessmentTypeName":
                    return "rat.name";
                case "DepartmentName":
                    return "d.name";
                case "CompanyName":
                    return "c.company_name";           
                case "SiteName":
                    return "s.location_name";
                case "CreatedOn":
                    return "ra.created_on";
                case "ModifiedOn":
                    return "ra.modified_on";
                case "CreatedByName":
                    return "u.display_name";
                case "RevisionNumber":
                    return "ra.revision_number"; 
                // PublishedDate sorts by modified_on, the column the PublishedDate expression
                // shows for rows whose status is 'Publish'.
                case "PublishedDate":
                    return "ra.modified_on";
                default:
                    return string.Empty;
            }
        }


        /// <summary>
        /// Inserts one activity row and returns its new auto-increment id. LAST_INSERT_ID() is
        /// tracked per connection in MySQL, and running it in the same batch as the INSERT makes it
        /// return this row's id. The statement runs inside the caller's transaction.
        /// </summary>
        public async Task<int> InsertRiskAssessmentActivityAsync(RiskAssessmentActivityDBO dbo, IDbTransaction transaction)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                                INSERT INTO risk_assessment_activities 
                                (name, organisation_id, type_id, created_by, created_on, modified_by, modified_on, status, department_id)
                                VALUES 
                                (@Name, @OrganisationId, @TypeId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status, @DepartmentId);
                                SELECT LAST_INSERT_ID();", dbo, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Works like InsertRiskAssessmentActivityAsync for the sub-activity table, except that
        /// this insert writes no department_id.
        /// </summary>
        public async Task<int> InsertRiskAssessmentSubActivityAsync(RiskAssessmentSubActivityDBO dbo, IDbTransaction transaction)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(@"
                                INSERT INTO risk_assessment_subactivities 
                                (name, organisation_id, type_id, created_by, created_on, modified_by, modified_on, status)
                                VALUES 
                                (@Name, @OrganisationId, @TypeId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                SELECT LAST_INSERT_ID();", dbo, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Bulk insert RiskAssessmentChecks with dynamic SQL generation
        /// Handles variable number of DBOs efficiently in a single database operation
        /// </summary>
        public async Task<int> BulkInsertRiskAssessmentChecksAsync(IEnumerable<RiskAssessmentCheckDBO> dbos, IDbTransaction transaction)
        {
            var isOpened = false;
            try
            {
                // Null or empty input returns 0 before the connection is opened, so no INSERT
                // without rows is ever sent.
                if (dbos == null || !dbos.Any()) return 0;

                isOpened = OpenConnection();

                // Build a dynamic SQL with multiple VALUES clauses
                var parameters = new DynamicParameters();
                var valueClauses = new List<string>();
                var index = 0;

                // Each DBO gets its own parameter names suffixed with its position, keeping rows
                // apart in one statement. Example: three DBOs produce @RiskAssessmentId0 to
                // @RiskAssessmentId2, nine parameters per row or 27 in all, and three VALUES
                // tuples.
                foreach (var dbo in dbos)
                {
                    // The placeholder order in this tuple must match the column list in the INSERT
                    // below.
                    var valueClause = $@"(@RiskAssessmentId{index}, @ActivityId{index}, @SubActivityId{index}, 
                              @ConfigChecks{index}, @CreatedBy{index}, @CreatedOn{index}, 
                              @ModifiedBy{index}, @ModifiedOn{index}, @Status{index})";

                    valueClauses.Add(valueClause);

                    // Add parameters dynamically
                    parameters.Add($"RiskAssessmentId{index}", dbo.RiskAssessmentId);
                    parameters.Add($"ActivityId{index}", dbo.ActivityId);
                    parameters.Add($"SubActivityId{index}", dbo.SubActivityId);
                    parameters.Add($"ConfigChecks{index}", dbo.ConfigChecks);
                    parameters.Add($"CreatedBy{index}", dbo.CreatedBy);
                    parameters.Add($"CreatedOn{index}", dbo.CreatedOn);
                    parameters.Add($"ModifiedBy{index}", dbo.ModifiedBy);
                    parameters.Add($"ModifiedOn{index}", dbo.ModifiedOn);
                    parameters.Add($"Status{index}", dbo.Status);

                    index++;
                }

                var sql = @"
                                INSERT INTO risk_assessment_checks 
                                (risk_assessment_id, activity_id, sub_activity_id, config_checks, 
                                 created_by, created_on, modified_by, modified_on, status)
                                VALUES " + string.Join(", ", valueClauses) + ";";

                // Returns the affected row count MySQL reports for the single multi-row INSERT; no
                // new ids are returned.
                return await _conn.ExecuteAsync(sql, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds one multi-row INSERT into the activity/sub-activity link table the way
        /// BulkInsertRiskAssessmentChecksAsync does, with eight suffixed parameters per DBO, and
        /// returns the affected row count. Null or empty input returns 0 without opening the
        /// connection.
        /// </summary>
        public async Task<int> BulkInsertActivitySubActivityMapsAsync(IEnumerable<RiskAssessmentActivitySubActivityMapDBO> dbos, IDbTransaction transaction)
        {
            var isOpened = false;
            try
            {
                if (dbos == null || !dbos.Any()) return 0;

                isOpened = OpenConnection();

                var parameters = new DynamicParameters();
                var valueClauses = new List<string>();
                var index = 0;

                foreach (var dbo in dbos)
                {
                    // The placeholder order here must stay in step with the INSERT's column list,
                    // which ends with organisation_id.
                    var valueClause = $@"(@ActivityId{index}, @SubActivityId{index}, @CreatedBy{index}, 
                              @CreatedOn{index}, @ModifiedBy{index}, @ModifiedOn{index}, @Status{index}, @OrganisationId{index})";

                    valueClauses.Add(valueClause);

                    parameters.Add($"ActivityId{index}", dbo.ActivityId);
                    parameters.Add($"SubActivityId{index}", dbo.SubActivityId);
                    parameters.Add($"CreatedBy{index}", dbo.CreatedBy);
                    parameters.Add($"CreatedOn{index}", dbo.CreatedOn);
                    parameters.Add($"ModifiedBy{index}", dbo.ModifiedBy);
                    parameters.Add($"ModifiedOn{index}", dbo.ModifiedOn);
                    parameters.Add($"Status{index}", dbo.Status);
                    parameters.Add($"OrganisationId{index}", dbo.OrganisationId);

                    index++;
                }

                var sql = @"
                                INSERT INTO risk_assessment_activity_subactivity 
                                (activity_id, sub_activity_id, created_by, created_on, modified_by, modified_on, status, organisation_id)
                                VALUES " + string.Join(", ", valueClauses) + ";";

                return await _conn.ExecuteAsync(sql, parameters, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion
    }
}

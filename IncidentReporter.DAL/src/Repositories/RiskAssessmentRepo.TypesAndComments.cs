/*
 * Reads and writes risk assessment types, risk assessments, their history comments, comment
 * attachments and the site links of each type, using Dapper and MySqlCommand over the `_conn`
 * connection inherited from BaseRepo. Every method follows the same pattern. It calls
 * OpenConnection, keeps the flag it returns in `isOpened`, runs its SQL, and hands that flag to
 * CloseConnection in a finally block, so the connection is released on both return and exception.
 * Result columns are aliased to property names so Dapper can map them onto the DTO and DBO types.
 * Values go into the SQL as named parameters rather than being spliced into the text.
 */
#region Namespace References
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
#endregion

namespace IncidentReporter.DAL.Repositories
{
    #region Class RiskAssessmentRepo
    public partial class RiskAssessmentRepo : BaseRepo
    {
        #region Public Methods
        /// <summary>
        /// Builds one SQL statement for the active risk assessment types of an organisation, adding
        /// clauses from the filter in a fixed order: SELECT, joins and WHERE, optional site, user
        /// and search conditions, GROUP BY, ORDER BY, then LIMIT. The order matters because MySQL
        /// requires GROUP BY before ORDER BY and ORDER BY before LIMIT. After the query it turns
        /// each type's comma-joined site list into a list of ints.
        /// </summary>
        public async Task<GetAllRiskAssessmentTypeResponseDTO> GetRiskAssessmentTypes(int orgId, RiskAssessmentTypeFilterParams filter)
        {
            // Set only once OpenConnection has run, so the finally block never closes a connection
            // this call did not open, for example when building the SQL throws first.
            bool isOpened = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                // Starts with an empty list and a zero count, so a query that matches nothing
                // still returns a non-null result.
                GetAllRiskAssessmentTypeResponseDTO result = new GetAllRiskAssessmentTypeResponseDTO()
                {
                    RiskAssessmentTypes = new List<RiskAssessMentTypeResponse>(),
                    TotalRecordCount = 0
                };

                // Paging is on when either PageNumber or PageLimit is positive.
                // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, and
                // the FOUND_ROWS() query appended later reads that number back as the total.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    sb.Append("SELECT ");
                }

                // The LEFT JOIN brings in the active site links that belong to the same
                // organisation and to the module named by @ModuleName. GROUP_CONCAT folds them
                // into one ascending comma-separated string per type, for example "3,7,12". A type
                // with no links still appears, with a NULL string.
                sb.Append(@"
                            rat.id AS Id,
                            rat.name AS Name,
                            rat.organisation_id AS OrganisationId,
                            rat.created_by AS CreatedBy,
                            rat.modified_by AS UpdatedBy,
                            rat.created_on AS CreatedOn,
                            rat.modified_on AS ModifiedOn,
                            rat.status AS Status,
                            rat.risk_score_max_limit AS RiskScoreMaxLimit,
                            GROUP_CONCAT(rats.site_id ORDER BY rats.site_id SEPARATOR ',') AS SiteIdsString
                        FROM risk_assessment_types rat
                        LEFT JOIN site_module_association rats
                            ON rat.id = rats.module_type_id
                            AND rats.module_id = (SELECT id FROM mimeto_modules
                                WHERE name = @ModuleName LIMIT 1)
                            AND rats.organisation_id = rat.organisation_id
                            AND rats.status = @Status
                        WHERE rat.organisation_id = @OrgId AND rat.status = @Status");

                // This condition sits in WHERE and runs before grouping, so only link rows whose
                // site is in the list, or whose site_id is -1, survive. A type with no surviving
                // link row drops out, and its SiteIdsString then holds only the matching sites.
                if (filter.SiteId != null && filter.SiteId.Count > 0)
                {
                    sb.Append(" AND (rats.site_id IN @SiteIds OR rats.site_id = -1)");
                }

                // A null UserId makes the lifted comparison false, so no access clauses are added.
                // Both helper fragments receive the same type id column, module subquery, status
                // and organisation placeholders used in the main query, so they line up with the
                // parameters bound below.
                if (filter.UserId != null && filter.UserId > 0)
                {
                    sb.Append(UserAccessSqlHelper.BuildSiteAssociationExistsClause(
                        "rat.id",
                        "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)",
                        "@Status",
                        "@OrgId"));

                    sb.Append(UserAccessSqlHelper.BuildModuleTypeAccessClause(
                        "rat.id",
                        "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)",
                        "@Status",
                        "@OrgId"));
                }

                // A whitespace-only term is ignored. Otherwise a type matches if its name, or its
                // created or modified date formatted as two-digit day, short month name and
                // four-digit year, contains the term anywhere.
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    sb.Append(" AND (");
                    sb.Append(" rat.name LIKE CONCAT('%', @SearchTerm, '%')");
                    sb.Append(" OR DATE_FORMAT(rat.created_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')");
                    sb.Append(" OR DATE_FORMAT(rat.modified_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')");
                    sb.Append(" )");
                }

                // Grouping by rat.id collapses the joined link rows into one row per type, which
                // is what lets GROUP_CONCAT build the site string.
                sb.Append(" GROUP BY rat.id");

                // Columns and directions are paired by index, so SortingOrder needs at least as
                // many entries as SortingColumn, or SortingOrder[i] throws
                // ArgumentOutOfRangeException. Extra directions are ignored.
                if (filter.SortingColumn != null &&
                    filter.SortingOrder != null &&
                    filter.SortingColumn.Count > 0 &&
                    filter.SortingOrder.Count > 0)
                {
                    List<string> orderByClauses = new List<string>();
                    for (int i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        string column = filter.SortingColumn[i];
                        string order = filter.SortingOrder[i];

                        // Any direction other than asc or desc, in any letter case, becomes ASC.
                        // Valid ones are upper-cased, so "desc" becomes "DESC".
                        if (!string.Equals(order, "Asc", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(order, "Desc", StringComparison.OrdinalIgnoreCase))
                        {
                            order = "ASC";
                        }
                        else
                        {
                            order = order.ToUpper();
                        }

                        string columnName = null;
                        // Only "Name" and "CreatedOn" map to a column, and matching is
                        // case-sensitive. Any other key leaves columnName null and is skipped. For
                        // example, columns ["Status","Name"] with orders ["Desc","desc"] produce
                        // just "rat.name DESC".
                        switch (column)
                        {
                            case "Name":
                                columnName = "rat.name";
                                break;
                            case "CreatedOn":
                                columnName = "rat.created_on";
                                break;
                        }

                        if (!string.IsNullOrEmpty(columnName))
                        {
                            orderByClauses.Add($"{columnName} {order}");
                        }
                    }

                    // When no requested column maps, the same default applies as when sorting is
                    // absent: by name ascending for unpaged lists (PageLimit 0), otherwise newest
                    // created first.
                    if (orderByClauses.Count > 0)
                    {
                        sb.Append(" ORDER BY ");
                        sb.Append(string.Join(", ", orderByClauses));
                    }
                    else if (filter.PageLimit == 0)
                    {
                        sb.Append(" ORDER BY rat.name ASC ");
                    }
                    else
                    {
                        sb.Append(" ORDER BY rat.created_on DESC ");
                    }
                }
                else if (filter.PageLimit == 0)
                {
                    sb.Append(" ORDER BY rat.name ASC ");
                }
                else
                {
                    sb.Append(" ORDER BY rat.created_on DESC ");
                }

                // MySQL's LIMIT takes an offset and then a row count, so PageNumber is passed as
                // the offset. The FOUND_ROWS() query runs as a second result set in the same
                // batch.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    sb.Append(" LIMIT @PageNumber, @PageLimit;");
                    sb.Append(" SELECT FOUND_ROWS();");
                }

                isOpened = OpenConnection();
                // ModuleName and Status feed both the join and the WHERE clause. SiteIds is a
                // list, so Dapper expands "IN @SiteIds" into one parameter per element.
                var param = new
                {
                    OrgId = orgId,
                    UserId = filter.UserId,
                    Status = RecordStatus.Active,
                    ModuleName = "HIRA",
                    SiteIds = filter.SiteId,
                    PageNumber = filter.PageNumber,
                    PageLimit = filter.PageLimit,
                    SearchTerm = filter.SearchTerm
                };

                // The paged batch returns two result sets, read in order: first the type rows,
                // then the single FOUND_ROWS value. Single() throws if that second set does not
                // hold exactly one row.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    var data = await _conn.QueryMultipleAsync(sb.ToString(), param);
                    result.RiskAssessmentTypes = data.Read<RiskAssessMentTypeResponse>().ToList();
                    result.TotalRecordCount = data.Read<int>().Single();
                }
                else
                {
                    // Without LIMIT, the number of rows returned is the total, so no second query
                    // is needed. The count is taken before the C# regrouping, but GROUP BY rat.id
                    // already yields one row per id.
                    result.RiskAssessmentTypes = _conn.Query<RiskAssessMentTypeResponse>(sb.ToString(), param).ToList();
                    result.TotalRecordCount = result.RiskAssessmentTypes.Count;
                }
                // This second grouping by Id keeps the first row for each type. RiskScoreMaxLimit
                // is copied into the new objects. SiteIdsString is split on commas, empty
                // entries are dropped and each part is parsed as an int, so "3,7,12" becomes [3,
                // 7, 12].
                var distinctRaTypes = result.RiskAssessmentTypes
                .GroupBy(x => x.Id)
                .Select(group => new RiskAssessMentTypeResponse
                {
                    Id = group.Key,
                    Name = group.First().Name,
                    OrganisationId = group.First().OrganisationId,
                    CreatedBy = group.First().CreatedBy,
                    UpdatedBy = group.First().UpdatedBy,
                    CreatedOn = group.First().CreatedOn,
                    ModifiedOn = group.First().ModifiedOn,
                    Status = group.First().Status,
                    RiskScoreMaxLimit = group.First().RiskScoreMaxLimit,

                    SiteIds = !string.IsNullOrEmpty(group.First().SiteIdsString)
                        ? group.First().SiteIdsString
                            .Split(',')
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Select(int.Parse)
                            .ToList()
                        : new List<int>()
                })
                .ToList();

                // A type whose join found no link has a NULL SiteIdsString, so its SiteIds becomes
                // an empty list, never null. int.Parse throws FormatException on any part that is
                // not an integer. A -1 site id parses like any other value.
                result.RiskAssessmentTypes = distinctRaTypes;
                return result;
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Returns the active risk assessment with the given id within the given organisation, or
        /// null when none matches. A row of another organisation or an inactive row is treated the
        /// same as a missing one.
        /// </summary>
        public RiskAssessmentDBO GetRiskAssessmentById(int riskAssessmentId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    RiskAssessmentId = riskAssessmentId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<RiskAssessmentDBO>(@"
                        SELECT 
                            id AS Id,
                            uid AS Uid,
                            organisation_id AS OrganisationId,
                            title AS Title,
                            document_number AS DocumentNumber,
                            department_id AS DepartmentId,
                            company_id AS CompanyId,
                            risk_assessment_type_id AS RiskAssessmentTypeId,
                            site_id AS SiteId,
                            next_revision_date AS NextRevisionDate,
                            revision_number AS RevisionNumber,
                            risk_assessment_status_id AS RiskAssessmentStatusId,
                            status AS Status,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn
                        FROM risk_assessments
                        WHERE id = @RiskAssessmentId AND organisation_id = @OrganisationId AND status = @Status", param);
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Lists every history row for one entity id and entity type, newest first. There is no
        /// status condition, so rows of any status are included.
        /// </summary>
        public List<RiskAssessmentHistoryDBO> GetHistoryByEntityIdAndType(int entityId, RiskAssessmentCommentEntityType type)
        {
            bool isOpened = false;
            try
            {
                // The LEFT JOIN keeps a comment even when its commenter has no users row.
                // CommentedByDisplayName and CreatedByPicture are then null.
                var query = @"
                                        SELECT 
                                            rah.id AS Id,
                                            rah.entity_id AS EntityId,
                                            rah.entity_type AS EntityType,
                                            rah.comments AS Comments,
                                            rah.created_on AS CreatedOn,
                                            rah.modified_on AS ModifiedOn,
                                            rah.created_by AS CreatedBy,
                                            rah.modified_by AS ModifiedBy,
                                            rah.status AS Status,
                                            rah.commented_by AS CommentedBy,
                                            u.display_name AS CommentedByDisplayName,
                                            u.photo AS CreatedByPicture
                                        FROM risk_assessment_history rah
                                        LEFT JOIN users u ON rah.commented_by = u.id
                                        WHERE rah.entity_id = @EntityId AND
                                              rah.entity_type = @EntityType
                                        ORDER BY rah.created_on DESC";

                var parameters = new
                {
                    EntityId = entityId,
                    EntityType = type,
                };

                isOpened = OpenConnection();
                return _conn.Query<RiskAssessmentHistoryDBO>(query, parameters).ToList();
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        public int InsertRiskAssessmentComment(RiskAssessmentHistoryDBO riskAssessmentHistory)
        {
            bool isOpened = false;
            try
            {
                // LAST_INSERT_ID() is per connection. Running it in the same batch, on the same
                // open connection, returns the id of the row just inserted.
                var query = @"INSERT INTO risk_assessment_history 
                                 (entity_id, entity_type, comments, created_on, modified_on, created_by, modified_by, status, commented_by) 
                                 VALUES 
                                 (@EntityId, @EntityType, @Comments, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @CommentedBy);
                                 SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, riskAssessmentHistory);
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Looks up one history row by its own id and by entity id. Entity type and status are not
        /// part of the match. Returns null when no row fits.
        /// </summary>
        public RiskAssessmentHistoryDBO GetRiskAssessmentCommentById(int riskAssessmentId, int riskAssessmentHistoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    RiskAssessmentHistoryId = riskAssessmentHistoryId,
                    RiskAssessmentId = riskAssessmentId,
                };
                // Same column list and users join as GetHistoryByEntityIdAndType, so both methods
                // fill RiskAssessmentHistoryDBO identically.
                return _conn.QueryFirstOrDefault<RiskAssessmentHistoryDBO>(@"SELECT 
                                     rah.id AS Id,
                                     rah.entity_id AS EntityId,
                                     rah.entity_type AS EntityType,
                                     rah.comments AS Comments,
                                     rah.created_on AS CreatedOn,
                                     rah.modified_on AS ModifiedOn,
                                     rah.created_by AS CreatedBy,
                                     rah.modified_by AS ModifiedBy,
                                     rah.status AS Status,
                                     rah.commented_by AS CommentedBy,
                                     u.display_name AS CommentedByDisplayName,
                                     u.photo AS CreatedByPicture
                                 FROM risk_assessment_history rah
                                 LEFT JOIN users u ON rah.commented_by = u.id
                                 WHERE rah.id = @RiskAssessmentHistoryId AND rah.entity_id = @RiskAssessmentId", param);
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Inserts each attachment as its own INSERT through one reused MySqlCommand and returns
        /// the sum of the affected-row counts. An empty list runs no statement and returns 0. The
        /// rows are sent one by one, so rows inserted before a failing row remain.
        /// </summary>
        public int InsertRiskAssessmentHistoryAttachments(List<RiskAssessmentHistoryAttachmentDBO> attachments)
        {
            bool isOpened = false;
            MySqlCommand command = null;
            int totalRow = 0;
            try
            {
                isOpened = OpenConnection();
                command = new MySqlCommand();
                command.CommandText = @"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                        VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);";
                for (int i = 0; i < attachments.Count; i++)
                {
                    // The same command object is reused for every row, so the previous row's
                    // parameters must be removed first. Otherwise adding the same names again
                    // would fail or bind stale values.
                    command.Parameters.Clear();
                    // EntityType is read through .Value, so an attachment whose EntityType is null
                    // throws InvalidOperationException, which stops the loop at that row.
                    command.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    command.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    command.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    command.Parameters.AddWithValue("Path", attachments[i].Path);
                    command.Parameters.AddWithValue("Created", attachments[i].Created);
                    command.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    command.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    command.Connection = _conn;
                    // For a single-row INSERT, ExecuteNonQuery normally returns 1, so the total
                    // equals the number of rows written.
                    totalRow += command.ExecuteNonQuery();
                }
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
            // Returned after the finally block, so the connection is already closed when the
            // caller gets the count.
            return totalRow;
        }

        /// <summary>
        /// Inserts one risk assessment type and returns the new auto-increment id from
        /// LAST_INSERT_ID() on the same connection.
        /// </summary>
        public async Task<int> InsertRiskAssessmentTypesAsync(RiskAssessMentTypetDBO riskAssessmentType)
        {
            bool isOpened = false;
            try
            {
                // The status is always set to Active here, whatever the DBO carries. Id and
                // timestamps are not bound, so the database supplies them.
                var param = new
                {
                    Name = riskAssessmentType.Name,
                    Configuration = riskAssessmentType.Configuration,
                    OrganisationId = riskAssessmentType.OrganisationId,
                    CreatedBy = riskAssessmentType.CreatedBy,
                    ModifiedBy = riskAssessmentType.ModifiedBy,
                    RiskScoreMaxLimit = riskAssessmentType.RiskScoreMaxLimit,
                    Status = RecordStatus.Active,
                    ShortCode = riskAssessmentType.ShortCode
                };
                string sql = @"INSERT INTO risk_assessment_types 
            (name, configuration, organisation_id, created_by, modified_by, 
                status, short_code, risk_score_max_limit)
            VALUES 
            (@Name, @Configuration, @OrganisationId, @CreatedBy, @ModifiedBy, 
                @Status, @ShortCode, @RiskScoreMaxLimit); 
            SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(sql, param);
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Links a risk assessment type to each given site under the module named "HIRA" and
        /// returns the total number of rows inserted.
        /// </summary>
        public async Task<int> InsertRiskAssessmentTypeSitesAsync(int riskAssessmentTypeId, List<int> siteIds, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                // A null or empty list returns 0 before any connection is opened. The finally
                // block then receives false and closes nothing.
                if (siteIds == null || siteIds.Count == 0)
                    return 0;

                // Status 1 is written for every link. The CreatedBy and ModifiedBy values built
                // here are not carried into the projection passed to ExecuteAsync.
                var rows = siteIds.Select(siteId => new
                {
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    SiteId = siteId,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = 1
                });

                // INSERT ... SELECT copies organisation_id from the type row itself. If no type
                // has this id, the SELECT returns nothing and no link is written for that site.
                string sql = @"
                    INSERT INTO site_module_association
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT
                        t.organisation_id,
                        @SiteId,
                        (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                        @RiskAssessmentTypeId,
                        @Status,
                        @CreatedOn
                    FROM risk_assessment_types t
                    WHERE t.id = @RiskAssessmentTypeId;";

                isOpened = OpenConnection();
                // Given a sequence of parameter objects, Dapper's ExecuteAsync runs the statement
                // once per element and adds up the affected rows. The projection is lazy, so
                // DateTime.UtcNow is read separately for each site.
                return await _conn.ExecuteAsync(sql, rows.Select(x =>
                new 
                {
                    x.RiskAssessmentTypeId,
                    x.SiteId,
                    x.Status,
                    CreatedOn = DateTime.UtcNow,
                    ModuleName = "HIRA"
                })).ConfigureAwait(false);
            }
            #region finally
            finally
            {
                CloseConnection(isOpened);
            }
            #endregion
        }

        /// <summary>
        /// Returns one active risk assessment with its display names (department, company,
        /// organisation, site, status, type, creator), or null when none matches.
        /// </summary>
        public async Task<RiskAssessmentResponseDTO> GetRiskAssessmentDetailsById(int orgId, int assessmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    OrganisationId = orgId,
                    AssessmentId = assessmentId,
                    Status = RecordStatus.Active
                };

                // LEFT JOINs keep the assessment when a lookup row is missing, and that name is
                // then null. Site and company names also need those rows to be active. The
                // rat.status test in WHERE drops the assessment entirely unless its type exists
                // and is active. When joins produce several rows, QueryFirstOrDefaultAsync keeps
                // the first.
                return await _conn.QueryFirstOrDefaultAsync<RiskAssessmentResponseDTO>(@"SELECT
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
                                 LEFT JOIN risk_assessment_checks racc ON ra.id = racc.risk_assessment_id and racc.status = @Status
                                 LEFT JOIN risk_assessment_statuses ras ON ra.risk_assessment_status_id = ras.id
                                 LEFT JOIN risk_assessment_types rat ON ra.risk_assessment_type_id = rat.id
                                 LEFT JOIN organisations org ON ra.organisation_id = org.id
                                 LEFT JOIN incident_locations il ON ra.site_id = il.id AND
                                    il.status = @Status AND il.is_active = @Status
                                 LEFT JOIN users u ON ra.created_by = u.id
                                 LEFT JOIN departments d ON ra.department_id = d.id
                                 LEFT JOIN ptw_companies pc ON ra.company_id = pc.id AND 
                                    pc.status = @Status AND pc.is_active = @Status
                                 WHERE ra.organisation_id = @OrganisationId
                                 AND ra.id = @AssessmentId
                                 AND rat.status = @Status
                                 AND ra.status = @Status", param);
            }
            #region finally
            finally
            {
                //Close Open Connection.
                CloseConnection(isOpened);
            }
            #endregion
        }
        #endregion
    }
    #endregion
}

/*
 * Reads and writes risk assessment data in MySQL through Dapper, plus one attachment insert done
 * with a plain MySqlCommand. The work covers inserting and updating assessment rows, checking
 * title and UID uniqueness, looking up active types and statuses for an organisation, and loading
 * a type together with its site and activity links. Each public query method calls OpenConnection,
 * runs its SQL on the shared _conn, and hands the returned flag to CloseConnection in a finally
 * block, so the close step runs even when the query throws. Insert and update take a caller's
 * transaction so they can join a wider unit of work; the checks and lookups run without one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using System.Data;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        public RiskAssessmentRepo(MySqlConnection conn) : base(conn) { }
        public RiskAssessmentRepo(string connectionString) : base(connectionString) { }

        public async Task<int> InsertRiskAssessment(RiskAssessmentDBO riskAssessment, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string insertQuery = @"INSERT INTO risk_assessments (
                                    uid, title, document_number, department_id, company_id,
                                    risk_assessment_type_id, site_id, next_revision_date, due_date,
                                    risk_assessment_status_id, organisation_id, status, created_on,
                                    created_by, modified_on, modified_by, revision_number,
                                    risk_score, aspect_impact_risk_assessment_id)
                                 VALUES (
                                    @Uid, @Title, @DocumentNumber, @DepartmentId, @CompanyId,
                                    @RiskAssessmentTypeId, @SiteId, @NextRevisionDate,
                                    @DueDate, @RiskAssessmentStatusId, @OrganisationId, @Status,
                                    @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy,
                                    @RevisionNumber, @RiskScore, @AspectImpactId);
                                 SELECT LAST_INSERT_ID()";

                // Passing the transaction lets the insert commit or roll back together with the
                // caller's other statements.
                return await _conn.ExecuteScalarAsync<int>(insertQuery, riskAssessment, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active rows in the same organisation with the same title while excluding the row
        /// being edited. For example, if assessment 7 is renamed to a title that only row 7 already
        /// has, the count is 0 and the method returns false, so saving an unchanged title is not
        /// flagged.
        /// </summary>
        public async Task<bool> IsRiskAssessmentTitleDuplicateForUpdate(string title, int organisationId, int riskAssessmentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    Title = title,
                    OrganisationId = organisationId,
                    Id = riskAssessmentId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT COUNT(*) 
                                 FROM risk_assessments 
                                 WHERE title = @Title AND organisation_id = @OrganisationId AND id != @Id AND status = @Status";

                int result = await _conn.ExecuteScalarAsync<int>(query, parameters);
                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only the columns in SET change. uid, document_number, type, site, due_date, status and
        /// the created_* columns keep their stored values. The method returns true when at least
        /// one row was affected.
        /// </summary>
        public async Task<bool> UpdateRiskAssessment(RiskAssessmentDBO riskAssessment, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // The timestamp is written onto the passed object before the query, so the
                // caller's instance also carries the new ModifiedOn after the call.
                riskAssessment.ModifiedOn = DateTime.UtcNow;
                isOpened = OpenConnection();

                // Matching on organisation_id as well as id means an id that belongs to another
                // organisation updates nothing and yields false.
                string updateQuery = @"UPDATE risk_assessments
                                 SET title = @Title,
                                     department_id = @DepartmentId,
                                     company_id = @CompanyId,
                                     next_revision_date = @NextRevisionDate,
                                     revision_number = @RevisionNumber,
                                     risk_assessment_status_id = @RiskAssessmentStatusId,
                                     aspect_impact_risk_assessment_id = @AspectImpactId,
                                     modified_on = @ModifiedOn,
                                     modified_by = @ModifiedBy,
                                     risk_score = @RiskScore 
                                 WHERE id = @Id AND organisation_id = @OrganisationId";

                int result = await _conn.ExecuteAsync(updateQuery, riskAssessment, transaction);
                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Used before creating a record: any active row in the organisation with the same title
        /// makes this return true. Inactive rows with that title are ignored.
        /// </summary>
        public async Task<bool> IsRiskAssessmentTitleDuplicate(string title, int organisationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    Title = title,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT COUNT(*) 
                                 FROM risk_assessments 
                                 WHERE title = @Title AND organisation_id = @OrganisationId AND status = @Status";

                int result = await _conn.ExecuteScalarAsync<int>(query, parameters);
                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous lookup that returns null when no row has this id in the given organisation,
        /// or when the row's status is not RecordStatus.Active. The column aliases match the DBO
        /// property names so Dapper can map them.
        /// </summary>
        public RiskAssessmentTypeDBO GetRiskAssessmentType(int organisationId, int riskAssessmentTypeId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    OrganisationId = organisationId,
                    RiskAssessmentTypeId = riskAssessmentTypeId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT id AS Id, 
                                        name AS Name, 
                                        organisation_id AS OrganisationId, 
                                        status AS Status, 
                                        created_by AS CreatedBy, 
                                        created_on AS CreatedOn, 
                                        modified_by AS ModifiedBy, 
                                        modified_on AS ModifiedOn
                                 FROM risk_assessment_types 
                                 WHERE organisation_id = @OrganisationId 
                                 AND id = @RiskAssessmentTypeId 
                                 AND status = @Status";

                return _conn.QueryFirstOrDefault<RiskAssessmentTypeDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same pattern as the type lookup, but it also reads the position column. It returns null
        /// for a missing, inactive, or other-organisation status id.
        /// </summary>
        public RiskAssessmentStatusDBO GetRiskAssessmentStatus(int organisationId, int riskAssessmentStatusId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    OrganisationId = organisationId,
                    RiskAssessmentStatusId = riskAssessmentStatusId,
                    Status = RecordStatus.Active
                };

                string query = @"SELECT id AS Id, 
                                        name AS Name, 
                                        organisation_id AS OrganisationId, 
                                        status AS Status, 
                                        created_by AS CreatedBy, 
                                        created_on AS CreatedOn, 
                                        modified_by AS ModifiedBy, 
                                        modified_on AS ModifiedOn,
                                        position AS Position
                                 FROM risk_assessment_statuses 
                                 WHERE organisation_id = @OrganisationId 
                                 AND id = @RiskAssessmentStatusId 
                                 AND status = @Status";

                return _conn.QueryFirstOrDefault<RiskAssessmentStatusDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// COUNT(1) has no status or organisation filter, so a UID held by any row, active or not,
        /// counts as existing. ExecuteScalar&lt;bool&gt; converts the count, so 0 becomes false and
        /// any non-zero count, such as 2, becomes true.
        /// </summary>
        public bool VerifyWhetherRiskAssessmentUIDExists(string riskAssessmentUID)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    RiskAssessmentUID = riskAssessmentUID
                };
                isOpened = OpenConnection();

                return _conn.ExecuteScalar<bool>(@"SELECT COUNT(1) 
                                        FROM risk_assessments ra
                                 WHERE ra.uid = @RiskAssessmentUID", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reuses one command for every attachment and clears its parameters on each pass, so
        /// values from the previous item are never sent again. The inserts run one by one without a
        /// transaction, so rows inserted before a failure stay in the table. An empty list runs no
        /// query and returns 0.
        /// </summary>
        public int InsertRiskAssessmentAttachments(List<RiskAssessmentAttachmentDTO> attachments)
        {
            bool isOpened = false;
            MySqlCommand cmd = null;
            int affectedInserts = 0;
            try
            {
                isOpened = OpenConnection();

                cmd = new MySqlCommand
                {
                    CommandText = @"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                        VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);"
                };

                for (int i = 0; i < attachments.Count; i++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    cmd.Parameters.AddWithValue("Path", attachments[i].Path);
                    cmd.Parameters.AddWithValue("Created", attachments[i].Created);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("FileName", attachments[i].FileName);

                    // The connection is assigned inside the loop after OpenConnection has run, so
                    // each ExecuteNonQuery uses the shared _conn.
                    cmd.Connection = _conn;
                    // Each insert normally reports one affected row, so three attachments add up
                    // to 3.
                    affectedInserts += cmd.ExecuteNonQuery();
                }
                
            }
            finally
            { 
                CloseConnection(isOpened);
            }

            return affectedInserts;
        }

        /// <summary>
        /// Opens the connection here because the private raw-data query uses _conn without opening
        /// it. MapRiskAssessmentTypeResponse then builds the response from the raw rows.
        /// </summary>
        public async Task<RiskAssessMentTypeResponse> GetRiskAssessmentTypesById(int riskAssessmentTypeId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var result = await GetRiskAssessmentTypeRawData(riskAssessmentTypeId).ConfigureAwait(false);
                return MapRiskAssessmentTypeResponse(result);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The status argument defaults to 1 and filters the type, its site links and its activity
        /// links alike. Both joins are LEFT JOINs, so a type with no sites or activities still
        /// returns one row, with null in SiteId and RiskAssessmentTypeActivityIds. With 2 linked
        /// sites and 3 activities the joins multiply to 6 rows, which is why the rows are returned
        /// raw as dynamic for the caller to combine.
        /// </summary>
        private async Task<IEnumerable<dynamic>> GetRiskAssessmentTypeRawData(int riskAssessmentTypeId, int status = 1)
        {
            var parameters = new
            {
                Id = riskAssessmentTypeId,
                Status = status,
                ModuleName = "HIRA"
            };

            // The subquery picks the module id by name with LIMIT 1 so the join compares against a
            // single value. Site links are also restricted to the type's own organisation.
            return await _conn.QueryAsync<dynamic>(@"
                SELECT 
                    rat.id AS Id,
                    rat.name AS Name,
                    rat.configuration AS ConfigurationJson,
                    rat.organisation_id AS OrganisationId,
                    rat.created_by AS CreatedBy,
                    rat.modified_by AS UpdatedBy,
                    rat.created_on AS CreatedOn,
                    rat.modified_on AS ModifiedOn,
                    rat.status AS Status,
                    rat.short_code AS ShortCode,
                    rat.risk_score_max_limit AS RiskScoreMaxLimit,
                    rats.site_id AS SiteId,
                    rsta.risk_assessment_activity_id AS RiskAssessmentTypeActivityIds
                FROM risk_assessment_types rat
                LEFT JOIN site_module_association rats 
                    ON rat.id = rats.module_type_id
                    AND rats.module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1)
                    AND rats.organisation_id = rat.organisation_id
                    AND rats.status = @Status
                LEFT JOIN risk_assessment_type_activities rsta
                    ON rsta.risk_assessment_type_id = rat.id
                    AND rsta.status = @Status
                WHERE rat.id = @Id 
                    AND rat.status = @Status;", parameters).ConfigureAwait(false);
            
        }
    }
}

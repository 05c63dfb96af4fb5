/*
 * Reads and writes MySQL tables for departments, user-department mappings, inspections, inspection
 * statuses, check types, inspection history comments and attachments, using Dapper over the shared
 * _conn connection from BaseRepo. Most methods follow one pattern: call OpenConnection, run a
 * single SQL command, then call CloseConnection in a finally block with the flag OpenConnection
 * returned. The department and user-department methods wrap any failure in a new Exception with a
 * short message and the original as inner exception. The inspection, comment and attachment
 * methods have no catch, so errors reach the caller unchanged. Inserts that return an id run the
 * INSERT and SELECT LAST_INSERT_ID() in one command, so both statements use the same connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {
        /// <summary>
        /// SQL fragment that derives a next due date from i.frequency and i.created_on, so any
        /// query that embeds it must alias the inspections table as i. A Weekly row created on day
        /// D gives D plus 7 days. A Monthly row adds one calendar month, and MySQL clamps a
        /// month-end day to the last day of a shorter month. Any frequency outside the six listed
        /// strings, including NULL, yields NULL.
        /// </summary>
        private const string NextDueDateSql = @"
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
            ELSE NULL
        END";

        /// <summary>
        /// Returns signature_check_id values for one inspection whose
        /// inspection_signature_departments rows have the given status, lowest id first, so callers
        /// get a stable order.
        /// </summary>
        private const string SelectSignatureCheckIdQuery = @"SELECT 
	            signature_check_id
            FROM inspection_signature_departments
            WHERE inspection_id = @InspectionId
            AND status = @Status
            ORDER BY signature_check_id ASC;";

        /// <summary>
        /// Selects an inspection type id and name for one organisation and status. The text ends
        /// without a semicolon, so more SQL can be appended to it.
        /// </summary>
        private const string InspectionTypeDropDownString = @"SELECT 
                i.id AS InspectionId,
                MAX(i.inspection_type) AS InspectionTypeName
            FROM inspection_types i
            WHERE i.organisation_id = @OrgId
              AND i.status = @Status";

        /// <summary>
        /// Uses a connection the caller already owns. BaseRepo keeps it as _conn.
        /// </summary>
        public InspectionsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Gives BaseRepo a connection string to build its own _conn from.
        /// </summary>
        public InspectionsRepo(string connectionString) : base(connectionString) { }

        #region Department Methods
        /// <summary>
        /// Inserts one department and returns its new id, which LAST_INSERT_ID() reads in the same
        /// command.
        /// </summary>
        public int CreateDepartmentRecord(DepartmentDBO department)
        {
            // Starts false so the finally block can still call CloseConnection safely if building
            // the parameters throws before the connection is opened.
            var isOpened = false;
            try
            {
                // An unset (default) CreatedOn or ModifiedOn is replaced with the current UTC
                // time. Status is written as its integer value.
                var createParams = new
                {
                    Name = department.Name,
                    OrganisationId = department.OrganisationId,
                    CreatedOn = department.CreatedOn != default ? department.CreatedOn : DateTime.UtcNow,
                    ModifiedOn = department.ModifiedOn != default ? department.ModifiedOn : DateTime.UtcNow,
                    CreatedBy = department.CreatedBy ?? (int?)null,
                    ModifiedBy = department.ModifiedBy ?? (int?)null,
                    Status = (int)department.Status
                };

                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(
                    @"
                                INSERT INTO departments (name, organisation_id, created_on, modified_on, created_by, modified_by, status) 
                                VALUES (@Name, @OrganisationId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status); 
                                SELECT LAST_INSERT_ID();",
                    createParams);
            }
            catch (Exception ex)
            {
                // The message is fixed and the cause is kept as InnerException. Callers must look
                // there for the MySQL error.
                throw new Exception("Error inserting department record", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds an active department (status 1) by exact name within one organisation. When
        /// nothing matches, Dapper's QueryFirstOrDefault&lt;int&gt; returns 0, so 0 means not
        /// found.
        /// </summary>
        public int GetDepartmentId(string name, int organisationId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<int>(
                    @"SELECT id FROM departments WHERE name = @Name 
                    AND organisation_id = @OrganisationId AND status = 1 LIMIT 1;",
                    new
                    {
                        Name = name,
                        OrganisationId = organisationId
                    });
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching department ID", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds a lookup from "name-organisationId" to department id across every organisation
        /// and every status. For example, a department named Safety in organisation 4 gets the key
        /// "Safety-4". Two rows that share a name and organisation produce the same key, so
        /// ToDictionary throws, and the error is rethrown as "Error fetching all departments".
        /// </summary>
        public Dictionary<string, int> GetAllDepartments()
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query(@"
                                SELECT id, name, organisation_id 
                                FROM departments;")
                    .ToDictionary(
                        row => $"{row.name}-{row.organisation_id}",
                        row => (int)row.id
                    );
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching all departments", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        #region User-Department Methods
        /// <summary>
        /// Counts active mappings (status 1) for the user and department pair, so any count above
        /// zero means true.
        /// </summary>
        public bool CheckUserDepartmentExists(int userId, int departmentId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(
                    @"SELECT COUNT(1) FROM user_departments 
                    WHERE user_id = @UserId AND department_id = @DepartmentId 
                    AND status = 1;", new
                    {
                        UserId = userId,
                        DepartmentId = departmentId
                    }) > 0;
            }
            catch (Exception ex)
            {
                throw new Exception("Error checking user-department existence", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts an active mapping and records createdBy as both creator and modifier. The insert
        /// does not look for an existing mapping first; CheckUserDepartmentExists answers that
        /// question.
        /// </summary>
        public void InsertUserDepartment(int userId, int departmentId, int createdBy)
        {
            var isOpened = false;
            try
            {
                // Both timestamps come from separate DateTime.UtcNow calls, so they can differ by
                // a tiny amount.
                var userDeptParams = new
                {
                    UserId = userId,
                    DepartmentId = departmentId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    Status = 1
                };

                isOpened = OpenConnection();
                _conn.Execute(
                    @"
                                INSERT INTO user_departments (user_id, department_id, created_on, modified_on, created_by, modified_by, status) 
                                VALUES (@UserId, @DepartmentId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                    userDeptParams);
            }
            catch (Exception ex)
            {
                throw new Exception("Error inserting user-department mapping", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the free-text department column from users, paired with each organisation the user
        /// belongs to through user_organisation. A user in two organisations gives two rows.
        /// DISTINCT removes only exact repeats of the (UserId, Department, OrganisationId) triple.
        /// NULL and empty department values are excluded.
        /// </summary>
        public List<UserDepartmentDTO> GetUsersWithDepartments()
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<UserDepartmentDTO>(
                    @"
                                SELECT DISTINCT 
                                    u.id AS UserId, 
                                    u.department AS Department, 
                                    uo.organisation_id AS OrganisationId
                                FROM users u
                                JOIN user_organisation uo ON u.id = uo.user_id
                                WHERE u.department IS NOT NULL AND u.department <> ''").ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching users with departments", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only active departments (status 1) of one organisation. The connection is opened
        /// synchronously before the asynchronous query runs.
        /// </summary>
        public async Task<List<DepartmentDBO>> GetDepartmentsByOrgIdAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return (await _conn.QueryAsync<DepartmentDBO>(
                    @"
                                SELECT 
                                    id AS Id, 
                                    name AS Name, 
                                    organisation_id AS OrganisationId, 
                                    created_on AS CreatedOn, 
                                    modified_on AS ModifiedOn, 
                                    created_by AS CreatedBy, 
                                    modified_by AS ModifiedBy, 
                                    status AS Status 
                                FROM departments 
                                WHERE organisation_id = @OrgId AND status = 1",
                    new { OrgId = orgId })).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching departments", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only the mapping's status and the department's organisation are checked. The department's own status is
        /// not filtered, so inactive departments still appear if the mapping is active.
        /// </summary>
        public List<DepartmentDBO> GetUserDepartments(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // There is no DISTINCT, so a user with two active mappings to the same department
                // gets that department twice.
                return _conn.Query<DepartmentDBO>(
                    @"
                    SELECT 
                        d.id AS Id, 
                        d.name AS Name, 
                        d.organisation_id AS OrganisationId, 
                        d.created_on AS CreatedOn, 
                        d.modified_on AS ModifiedOn, 
                        d.created_by AS CreatedBy, 
                        d.modified_by AS ModifiedBy, 
                        d.status AS Status
                    FROM departments d
                    INNER JOIN user_departments ud ON d.id = ud.department_id
                    WHERE ud.user_id = @UserId AND ud.status = @Status
                        AND d.organisation_id = @OrgId",
                    new
                    {
                        UserId = userId,
                        OrgId = orgId,
                        Status = (int)RecordStatus.Active
                    }).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching user departments", ex);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        #region Inspection Methods
        /// <summary>
        /// Loads one active inspection of one organisation together with display names from related
        /// tables, its next due date, the next inspection on the same asset and how many days that
        /// next inspection was late. Returns null when no row passes the WHERE filters.
        /// </summary>
        public async Task<InspectionResponseDBO> GetInspectionByOrgIdInspectionId(int orgId, int inspectionId)
        {
            bool isOpened = false;
            try
            {
                // The WHERE clause tests it.status, s.is_active and s.status, so a row is returned
                // only when the inspection has an active inspection type and an active site. An
                // inspection without a matching inspection type row fails the it.status test even
                // though that table is LEFT JOINed.
                const string query = @"
                                SELECT
                                    i.id AS Id,
                                    i.name AS Name,
                                    i.uid AS Uid,
                                    i.inspection_type_id AS InspectionTypeId,
                                    i.organisation_id AS OrganisationId,
                                    i.company_id AS CompanyId,
                                    i.location AS Location,
                                    i.due_date AS DueDate,
                                    i.frequency AS Frequency,
                                    it.frequency AS InspectionTypeFrequency,

                                    /* ===== Next Due Date ===== */
                                    nd.NextDueDate,
                                    ni.NextInspectionId AS NextInspectionId,

                                    /* ===== Next Overdue Days (NEW LOGIC) ===== */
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

                                    org.organisation_name AS OrganisationName,
                                    pc.company_name AS CompanyName,
                                    i.site_id AS SiteId,
                                    s.location_name AS SiteName,
                                    i.asset_id AS AssetId,
                                    a.name AS AssetName,
                                    a.unique_asset_id AS UniqueAssetId,
                                    i.asset_type_id AS AssetTypeId,
                                    at.asset_type AS AssetTypeName,
                                    i.process_id AS ProcessId,
                                    pl.process_name AS ProcessName,
                                    i.non_telmevo_assets AS NonTelmevoAssets,
                                    i.inspection_status_id AS InspectionStatusId,
                                    i.save_status AS SaveStatus,
                                    ins.name AS InspectionStatus,
                                    ins.past_tense_name AS InspectionPastStatusName,
                                    ins.position AS Position,
                                    ic.config_checks AS ConfigChecks,
                                    it.inspection_type AS InspectionType,
                                    i.created_on AS CreatedOn,
                                    i.created_by AS CreatedBy,
                                    i.modified_on AS ModifiedOn,
                                    i.modified_by AS ModifiedBy,
                                    i.status AS Status,
                                    u.display_name AS RaisedByName,
                                    i.department_id AS DepartmentId,
                                    d.name AS DepartmentName,
                                    it.is_for_qr_user AS IsForQrUser,
                                    ar.area_name AS AreaName,
                                    i.area_id AS AreaId,
                                    i.project_id AS ProjectId,
                                    prj.project_name AS ProjectName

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

                                LEFT JOIN users u ON i.created_by = u.id
                                LEFT JOIN inspection_checks ic ON i.id = ic.inspection_id
                                LEFT JOIN organisations org ON i.organisation_id = org.id
                                LEFT JOIN ptw_companies pc ON i.company_id = pc.id
                                JOIN incident_locations s ON i.site_id = s.id
                                LEFT JOIN inspection_types it ON i.inspection_type_id = it.id
                                LEFT JOIN inspection_statuses ins ON i.inspection_status_id = ins.id
                                LEFT JOIN assets a ON i.asset_id = a.id
                                LEFT JOIN asset_types at ON i.asset_type_id = at.id
                                LEFT JOIN process_lists pl ON i.process_id = pl.id
                                LEFT JOIN departments d ON i.department_id = d.id
                                LEFT JOIN areas AS ar ON ar.id = i.area_id AND ar.status = @Status
                                LEFT JOIN projects prj ON prj.id = i.project_id

                                WHERE
                                    i.organisation_id = @OrganisationId
                                    AND i.id = @InspectionId
                                    AND i.status = @Status
                                    AND it.status = @Status
                                    AND s.is_active = @Status
                                    AND s.status = @Status;
                ";

                // If inspection_checks holds more than one row for the inspection, the query
                // yields several rows, and only the first one is mapped.
                isOpened = OpenConnection();

                var result = await _conn.QueryFirstOrDefaultAsync<InspectionResponseDBO>(
                    query,
                    new
                    {
                        OrganisationId = orgId,
                        InspectionId = inspectionId,
                        Status = RecordStatus.Active
                    });
               
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps each inspection id to the latest inspection_history entry whose comments contain
        /// "has Approved" and whose entity type is Inspections. Ids with no such entry are simply
        /// missing from the dictionary rather than mapped to a default date.
        /// </summary>
        public async Task<Dictionary<int, DateTime>> GetApprovalDatesForInspections(List<int> inspectionIds)
        {
            bool isOpened = false;
            try
            {
                // If there are no inspectionIds, return an empty result
                if (inspectionIds == null || !inspectionIds.Any())
                {
                    // The connection is never opened on this path, so isOpened stays false and the
                    // finally block has nothing to close.
                    return new Dictionary<int, DateTime>(); // Return an empty dictionary
                }

                // SQL query to fetch the approval date for each inspection
                string query = @"
                    SELECT
                        entity_id AS EntityId,
                        MAX(created_on) AS ApprovalDate
                    FROM inspection_history
                    WHERE entity_id IN @InspectionIds
                      AND entity_type = @EntityType
                      AND comments LIKE '%has Approved%'
                    GROUP BY entity_id";

                // Open the connection if it isn't already open
                isOpened = OpenConnection();

                // Execute the query and return the result
                var result = await _conn.QueryAsync<InspectionApprovalDateResult>(
                    query,
                    new
                    {
                        InspectionIds = inspectionIds,  // List of inspection IDs
                        EntityType = (int)EntityType.Inspections
                    }
                ).ConfigureAwait(false);

                // Create a dictionary to store the inspection ID and approval date
                var approvalDates = result.ToDictionary(row => row.EntityId, row => row.ApprovalDate);

                return approvalDates;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

      
        /// <summary>
        /// Looks up a status by id alone, with no organisation or status filter, so inactive
        /// statuses and statuses of other organisations are returned too. Returns null when the id
        /// does not exist.
        /// </summary>
        public async Task<InspectionStatusDBO> GetInspectionStatusById(int statusId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT 
                     id AS Id,
                     organisation_id AS OrganisationId,
                     name AS Name,
                     status_description AS StatusDescription,
                     past_tense_name AS PastTenseName,
                     position AS Position,
                     created_on AS CreatedOn,
                     created_by AS CreatedBy,
                     modified_on AS ModifiedOn,
                     modified_by AS ModifiedBy,
                     status AS Status
                  FROM inspection_statuses
                  WHERE id = @StatusId";

                return await _conn.QueryFirstOrDefaultAsync<InspectionStatusDBO>(query, new { StatusId = statusId });

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists active inspection types of one organisation that at least one of the given roles
        /// is linked to through an active inspection_type_inspector_roles row, filtered by the
        /// QR-user flag. GROUP BY inspection_type_id collapses several matching roles into one row
        /// per type. An empty role list matches no rows.
        /// </summary>
        public async Task<List<InspectionTypeListDTO>> GetUserAllowedInspectionType(int orgId, List<int> userRoleIds, bool isForQrUser)
        {
            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    OrgId = orgId,
                    UserRoleIds = userRoleIds,
                    Status = (int)RecordStatus.Active,
                    IsForQrUser = isForQrUser,
                };

                const string query = @"SELECT ir.inspection_type_id AS InspectionTypeId, 
                                        it.inspection_type AS InspectionTypeName,
                                        it.is_for_qr_user AS IsForQrUser
                                FROM inspection_type_inspector_roles ir
                                INNER JOIN inspection_types it ON ir.inspection_type_id = it.id
                                WHERE ir.mimeto_role_id IN @UserRoleIds
                                  AND it.organisation_id = @OrgId
                                  AND it.status = @Status
                                  AND ir.status = @Status
                                  AND it.is_for_qr_user = @IsForQrUser
                                GROUP BY ir.inspection_type_id;";
                isOpened = OpenConnection();
                var response = await _conn.QueryAsync<InspectionTypeListDTO>(query, queryParams);
                return response.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's active statuses in position order, which is the order a
        /// caller sees the workflow steps in.
        /// </summary>
        public async Task<List<InspectionStatusDTO>> GetAllInspectionStatus(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                     SELECT 
                     id AS Id,
                     organisation_id AS OrganisationId,
                     name AS Name,
                     past_tense_name AS PastTenseName,
                     position AS Position,
                     status AS Status
                     FROM inspection_statuses
                     WHERE organisation_id = @OrgId AND
                     status = @Status
                     ORDER BY position ASC";

                var statusList = await _conn.QueryAsync<InspectionStatusDTO>(query, new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                });

                return statusList.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every active check type in name order. config_schema is mapped as a raw string
        /// to ConfigSchemaString.
        /// </summary>
        public async Task<List<CheckTypesDTO>> GetAllCheckTypes()
        {
            bool isOpened = false;
            try
            {
                const string query = @"
                                SELECT 
                                    id AS Id,
                                    name AS Name,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    config_schema AS ConfigSchemaString,
                                    status AS Status
                                FROM checks_types_supported
                                WHERE status = @Status
                                ORDER BY name";

                isOpened = OpenConnection();
                var response = await _conn.QueryAsync<CheckTypesDTO>(
                    query,
                    new { Status = (int)RecordStatus.Active }
                );

                return response.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one inspection_statuses row for the organisation from an enum member. The name
        /// is the member's name and the position is its integer value.
        /// </summary>
        public async Task InsertInspectionStatusAsync(int orgId, InspectionStatusEnum status)
        {
            string statusname = status.ToString();
            string pastStatus = "";
            int position = (int)status;
            // Four members get an explicit past-tense label. For example, Approve gives Name
            // "Approve", PastTenseName "Approved" and Position equal to
            // (int)InspectionStatusEnum.Approve. Any other member reuses its own name as the
            // past-tense label.
            switch (status)
            {
                case InspectionStatusEnum.Inspect:
                    pastStatus = "Inspected";
                    break;
                case InspectionStatusEnum.Approve:
                    pastStatus = "Approved";
                    break;
                case InspectionStatusEnum.Reject:
                    pastStatus = "Rejected";
                    break;
                case InspectionStatusEnum.Verify:
                    pastStatus = "Verified";
                    break;
                default:
                    pastStatus = statusname;
                    break;
            }

            var param = new
            {
                OrgId = orgId,
                PastTenseName = pastStatus,
                Name = statusname,
                Position = position,
                Status = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
            };

            // Unlike the other methods, this one calls neither OpenConnection nor CloseConnection,
            // so it runs on _conn in whatever state that connection is already in. created_by
            // comes from a subquery on the users table; if no user has that display name, the
            // subquery yields NULL.
            await this._conn.ExecuteAsync(@"
                            INSERT INTO inspection_statuses 
                            (organisation_id, past_tense_name, name, position, status, created_by, created_on, modified_on) 
                            VALUES 
                            (@OrgId, @PastTenseName, @Name, @Position, @Status, (SELECT id FROM users WHERE display_name = 'System User' LIMIT 1), @CreatedOn, @ModifiedOn);",
                                        param);
        }

        #endregion

        #region Inspection Comments

        /// <summary>
        /// Inserts one history entry, taking EntityId, EntityType, Comments, CreatedOn and
        /// CommentedById from the object's properties, and returns the new row id.
        /// GetApprovalDatesForInspections later reads these rows by matching text in comments.
        /// </summary>
        public async Task<int> AddInspectionComment(InspectionHistoryDBO comment)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(
                    @"INSERT INTO inspection_history 
                                    (entity_id, entity_type, comments, created_on, commented_by) 
                                VALUES
                                    (@EntityId, @EntityType, @Comments, @CreatedOn, @CommentedById);
                                SELECT LAST_INSERT_ID();",
                    comment);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        #region File upload deletions

        /// <summary>
        /// Deletes the attachments
        /// </summary>
        public int DeleteAttachments(int id, int entity_id, EntityType entityType)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The attachment id, entity id and entity type must all match, so an id that
                // belongs to another entity deletes nothing. The method returns Dapper's
                // affected-row count, which is 0 or 1 when id is unique.
                var param = new
                {
                    id = id,
                    entity_id = entity_id,
                    entityType = entityType,
                };
                return _conn.Execute(@"DELETE FROM attachments
                                 WHERE id = @id and entity_type =@entityType and entity_id=@entity_id ;", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion
    }
}

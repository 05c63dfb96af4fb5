/*
 * Reads and updates incident-management data in MySQL through Dapper and a MySqlCommand on the
 * shared _conn from BaseRepo. The data covers incidents, investigations, checks, approvers,
 * history comments, attachments, statuses and user names. Most methods start with a false flag,
 * set it from OpenConnection inside try, run the query, then pass the flag to CloseConnection in
 * finally, so closing follows whatever OpenConnection reported. The audit lookups and the
 * user-name lookups skip that pair and run on _conn as they find it. Reads filter on
 * RecordStatus.Active, and deletes are soft: rows are switched to RecordStatus.Inactive and
 * cascade from an incident or a category to its dependent rows. The two status updates run inside
 * a caller's IDbTransaction, while the soft-delete cascades pass no transaction to any statement.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo: BaseRepo
    {
        /// <summary>
        /// Check if an incident exists based on incident Id and organisation id
        /// </summary>
        /// <param name="IncidentId"></param>
        /// <param name="organisationId"></param>
        /// <returns></returns>
        public bool IncidentManagementIncidentRequestExists(int IncidentId, int organisationId)
        {
            // Starts false so that, if OpenConnection throws before assigning it, the finally
            // block still passes a defined value to CloseConnection.
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    IncidentId = IncidentId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                // An existence probe: it selects a constant 1 rather than columns, and LIMIT 1
                // stops at the first match. The match needs the incident's id, its organisation
                // and an active status, so it also answers whether the incident belongs to the
                // caller's organisation.
                const string hasAccessToIncidentQuery = @"
                               SELECT 1 
                               FROM incident_management_incidents
                               WHERE id = @IncidentId 
                               AND organisation_id = @OrganisationId 
                               AND status = @Status 
                               LIMIT 1";

                isOpened = OpenConnection();

                // With int? as the scalar type, a query that returns no row gives null instead of
                // throwing. That null is what the next line turns into false.
                int? result = _conn.ExecuteScalar<int?>(hasAccessToIncidentQuery, parameters); ;

                // For example, an incident of another organisation, or one already soft-deleted,
                // returns no row, so HasValue is false.
                return result.HasValue;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Gets all incident history attachments for a specific incident Id and entity type
        /// </summary>
        /// <param name="incidentId"></param>
        /// <param name="entityType"></param>
        /// <returns></returns>
        public async Task<List<IncidentManagementHistoryAttachmentDBO>> GetIncidentManagementIncidentHistoryAttachments(int incidentId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                // The EntityType enum is sent by Dapper as its underlying value, which has to
                // match what is stored in attachments.entity_type.
                var param = new { IncidentId = incidentId, EntityType = entityType };
                isOpened = OpenConnection();

                const string selectAttachmentsQuery = @"
                                SELECT 
                                    a.id AS Id,
                                    a.entity_type AS EntityType,
                                    a.entity_id AS EntityId,
                                    a.attachment_type AS AttachmentTypeName,
                                    a.path AS Path,
                                    a.created AS Created,
                                    a.created_by AS CreatedBy,
                                    a.file_name AS FileName
                                FROM attachments a
                                WHERE a.entity_id = @IncidentId AND a.entity_type = @EntityType";

                // Column aliases match the DBO's property names, so Dapper maps rows by name;
                // attachment_type lands in AttachmentTypeName. No status filter is applied, so
                // every attachment row for the entity is returned. If there are none, the list is
                // empty rather than null.
                var attachments = (await _conn.QueryAsync<IncidentManagementHistoryAttachmentDBO>(selectAttachmentsQuery, param)).ToList();

                return attachments;
            }
            finally 
            { 
                CloseConnection(isOpened); 
            }

        }


        /// <summary>
        /// Gets all incident management investigation history comments based on entity Id and entityType.
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<IncidentManagementInvestigationHistoryDBO> GetIncidentManagementInvestigationHistoryByEntityIdAndType(int entityId, InvestigationCommentEntityType type)
        {
            bool isOpened = false;
            try
            {
                var investigationHistoryDbo = new
                {
                    EntityId = entityId,
                    EntityType = type,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Two separate LEFT JOINs to users resolve the creator and the last modifier
                // independently. A missing user leaves only that name (or picture) null and still
                // returns the comment. Newest comments come first.
                const string GetIncidentManagementInvestigationHistoryQuery = @"
                            SELECT
                            imi.id AS Id,
                            imi.entity_id AS EntityId,
                            imi.entity_type AS EntityType,
                            imi.comments AS Comments,
                            imi.created_on AS CreatedOn,
                            imi.modified_on AS ModifiedOn,
                            imi.created_by AS CreatedBy,
                            imi.modified_by AS ModifiedBy,
                            imi.commented_by AS CommentedById,
                            imi.status AS Status,
                            u.display_name AS CreatedByName,
                            um.display_name AS ModifiedByName,
                            u.photo AS CreatedByPicture
                            FROM incident_management_investigation_history imi
                            LEFT JOIN users u ON imi.created_by = u.id
                            LEFT JOIN users um ON imi.modified_by = um.id
                            WHERE imi.entity_id = @EntityId
                                AND imi.entity_type = @EntityType
                                AND imi.status = @Status
                            ORDER BY imi.created_on DESC;";

                // The query runs synchronously with Query, and the result is materialised with
                // ToList before the finally block closes the connection.
                return _conn.Query<IncidentManagementInvestigationHistoryDBO>(GetIncidentManagementInvestigationHistoryQuery, investigationHistoryDbo).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Check if an incident investigation exists based on incident Id, organisation id
        /// </summary>
        /// <param name="incidentId"></param>
        /// <param name="organisationId"></param>
        /// <returns></returns>
        public bool IncidentManagementInvestigationRequestExists(int incidentId, int organisationId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    IncidentId = incidentId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                // Same probe as the incident check, but against incident_management_investigation.
                // The incidentId argument is compared with the investigation row's own id, not
                // with an incident foreign key.
                const string hasAccessToIncidentQuery = @"
                               SELECT 1 
                               FROM incident_management_investigation
                               WHERE id = @IncidentId 
                               AND organisation_id = @OrganisationId 
                               AND status = @Status 
                               LIMIT 1";

                isOpened = OpenConnection();

                int? result = _conn.ExecuteScalar<int?>(hasAccessToIncidentQuery, parameters); ;

                // True only for an active investigation with that id inside the given
                // organisation.
                return result.HasValue;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Gets an incident investigation details by Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="investigationId"></param>
        /// <returns></returns>
        public async Task<InvestigationDBO> GetInvestigationByIdDetailsAsync(int orgId, int investigationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    Id = investigationId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                // Status is cast to int here, whereas some queries in this class pass the enum
                // directly. Dapper sends both as the same underlying number.
                const string sql = @"SELECT id AS Id, 
                                        investigation_uid AS InvestigationUid, 
                                        organisation_id AS OrganisationId,
                                        investigation_category_id AS InvestigationCategoryId
                                 FROM incident_management_investigation
                                 WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;";

                // Returns null when the investigation does not exist, belongs to another
                // organisation, or is not active.
                var result = await _conn.QueryFirstOrDefaultAsync<InvestigationDBO>(sql, parameters);

                return result;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks incidet as deleted without removing it from the database.
        /// </summary>
        /// <param name="organisationId"></param>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public async Task<bool> SoftDeleteIncidentAsync(int organisationId, int incidentId)
        {
            bool isOpened = false;
            
            try 
            { 
                isOpened = OpenConnection();

                var updateParams = new
                {
                    OrganisationId = organisationId,
                    IncidentId = incidentId,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active,
                };

                // The active-status condition makes the update affect zero rows when the incident
                // is already inactive, so a repeated delete reports false.
                const string updateSql = @"
                    UPDATE incident_management_incidents
                    SET status = @InactiveStatus
                    WHERE organisation_id = @OrganisationId
                      AND id = @IncidentId
                      AND status = @ActiveStatus
                ";

                // Only this count decides the method's result; the cascading updates below run
                // whether or not it is zero.
                var affectedRows = await _conn.ExecuteAsync(updateSql, updateParams);

                // Also mark related checks and approvers inactive
                string[] relatedTables = { "incident_management_incident_checks", "incident_management_incident_approvers" };

                // The table names come from this fixed array and are interpolated into the SQL,
                // because table names cannot be bound as parameters.
                foreach (var table in relatedTables)
                {
                    var relatedParams = new
                    {
                        OrganisationId = organisationId,
                        IncidentId = incidentId,
                        InactiveStatus = (int)RecordStatus.Inactive,
                        ActiveStatus = (int)RecordStatus.Active
                    };

                    // The IN subquery confirms that the incident belongs to the organisation,
                    // because these child tables are filtered only by incident id. The subquery
                    // does not check the incident's status, so children are deactivated even when
                    // the incident was already inactive.
                    var sql = $@"
                        UPDATE {table}
                        SET status = @InactiveStatus
                        WHERE incident_management_incident_id = @IncidentId
                          AND incident_management_incident_id IN (SELECT id FROM incident_management_incidents
                              WHERE id = @IncidentId AND organisation_id = @OrganisationId)
                          AND status = @ActiveStatus
                    ";

                    await _conn.ExecuteAsync(sql, relatedParams);
                }

                // Mark related investigations as inactive

                const string invSql = @"
                    UPDATE incident_management_investigation AS inv
                       SET inv.status = @InactiveStatus
                     WHERE inv.organisation_id = @OrganisationId
                       AND inv.incident_id = @IncidentId
                       AND inv.status = @ActiveStatus
                ";

                // Investigations are matched by organisation and incident id directly, so no join
                // is needed here.
                await _conn.ExecuteAsync(invSql, new
                {
                    OrganisationId = organisationId,
                    IncidentId = incidentId,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active
                });
                
                // This is MySQL's multi-table UPDATE form, with JOIN before SET. The join does not
                // filter on inv.status, so investigation checks are still found after the previous
                // statement has already made their investigations inactive.
                const string investigationChecksSql = @"
                    UPDATE incident_management_investigation_checks AS ic
                    JOIN incident_management_investigation AS inv
                      ON inv.id = ic.investigation_id
                     AND inv.organisation_id = @OrganisationId
                     AND inv.incident_id = @IncidentId
                     SET ic.status = @InactiveStatus
                   WHERE ic.status = @ActiveStatus
                ";

                await _conn.ExecuteAsync(investigationChecksSql, new
                {
                    OrganisationId = organisationId,
                    IncidentId = incidentId,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active
                });

                // Same join as for the investigation checks, applied to the investigation
                // approvers. It also ignores inv.status, so statement order does not change which
                // rows are matched.
                const string investigationApproversSql = @"
                    UPDATE incident_management_investigation_approvers AS ia
                    JOIN incident_management_investigation AS inv
                      ON inv.id = ia.investigation_id
                     AND inv.organisation_id = @OrganisationId
                     AND inv.incident_id = @IncidentId
                     SET ia.status = @InactiveStatus
                   WHERE ia.status = @ActiveStatus
                ";

                await _conn.ExecuteAsync(investigationApproversSql, new
                {
                    OrganisationId = organisationId,
                    IncidentId = incidentId,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active
                });

                // For example, if the incident row was already inactive, affectedRows is 0 and the
                // method returns false, even though any still-active checks, approvers or
                // investigations were deactivated above.
                return affectedRows > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Deletes a category and its site-module association, with cascading deletion of related incidents.
        /// </summary>
        /// <param name="organisationId"></param>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public async Task<bool> SoftDeleteIncidentCategoryAsync(int organisationId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                // None of the five to seven statements below is given a transaction, so each takes
                // effect as it runs. A failure part-way leaves the earlier updates in place.
                isOpened = OpenConnection();

                // Mark category as inactive
                const string updateCategorySql = @"
                    UPDATE incident_management_incident_categories
                    SET status = @InactiveStatus
                    WHERE organisation_id = @OrganisationId
                      AND id = @CategoryId
                      AND status = @ActiveStatus
                ";

                // This count is the method's result; it is 0 when the category is missing, belongs
                // to another organisation, or is already inactive.
                var affectedRows = await _conn.ExecuteAsync(updateCategorySql, new
                {
                    OrganisationId = organisationId,
                    CategoryId = categoryId,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ActiveStatus = (int)RecordStatus.Active
                });

                // Mark site_module_association as inactive
                const string updateSiteModuleAssociationSql = @"
                        UPDATE site_module_association
                        SET status = @InactiveStatus,
                                updated_on = @UpdatedOn
                        WHERE module_type_id = @CategoryId
                            AND module_id = (SELECT id FROM mimeto_modules 
                                WHERE name = @ModuleName LIMIT 1)
                            AND EXISTS (SELECT 1 FROM incident_management_incident_categories
                                WHERE id = @CategoryId AND organisation_id = @OrganisationId)
                            AND status = @ActiveStatus
                ";

                // The association is matched by category id and module name, and only when the
                // category belongs to this organisation; if several modules share the name,
                // LIMIT 1 picks just one of them.
                _ = await _conn.ExecuteAsync(updateSiteModuleAssociationSql, new
                    {
                        OrganisationId = organisationId,
                        CategoryId = categoryId,
                        InactiveStatus = (int)RecordStatus.Inactive,
                        ActiveStatus = (int)RecordStatus.Active,
                        ModuleName = "Incident Management",
                        UpdatedOn = DateTime.UtcNow
                    })
                    .ConfigureAwait(false);

                // Mark incidents under this category as inactive

                const string incidentsSql = @"
                    UPDATE incident_management_incidents
                    SET status = @InactiveStatus
                    WHERE organisation_id = @OrganisationId
                      AND category_id = @CategoryId
                      AND status = @ActiveStatus
                ";

                // Incidents are limited to the organisation and the category, and only active ones
                // change.
                _ = await _conn.ExecuteAsync(incidentsSql, new
                    {
                        OrganisationId = organisationId,
                        CategoryId = categoryId,
                        InactiveStatus = (int)RecordStatus.Inactive,
                        ActiveStatus = (int)RecordStatus.Active,
                        updatedOn = DateTime.UtcNow
                    })
                    .ConfigureAwait(false);

                // Get incident IDs to fix related checks/approvers
                const string getAffectedIncidentsSql = @"
                    SELECT id FROM incident_management_incidents
                    WHERE organisation_id = @OrganisationId
                      AND category_id = @CategoryId
                ";

                // Unlike the update above, this select has no status filter. It returns every
                // incident in the category, including ones that were inactive before this call, so
                // their leftover active checks and approvers are deactivated too.
                var incidentIds = (await _conn.QueryAsync<int>(
                        getAffectedIncidentsSql,
                        new { OrganisationId = organisationId, CategoryId = categoryId }
                    ))
                    .ToList();

                // When the category has no incidents, the list is empty and the child-table
                // updates are skipped entirely.
                if (incidentIds.Any())
                {
                    string[] relatedTables = { "incident_management_incident_checks", "incident_management_incident_approvers" };

                    foreach (var table in relatedTables)
                    {
                        // Dapper expands IN @IncidentIds into one parameter per id. With ids 4 and
                        // 9 the condition becomes an IN over two values. The table name again
                        // comes from the fixed array.
                        var sql = $@"
                            UPDATE {table}
                            SET status = @InactiveStatus
                            WHERE incident_management_incident_id IN @IncidentIds
                              AND status = @ActiveStatus
                        ";

                        _ = await _conn.ExecuteAsync(sql, new
                        {
                            IncidentIds = incidentIds,
                            InactiveStatus = (int)RecordStatus.Inactive,
                            ActiveStatus = (int)RecordStatus.Active
                        });
                    }
                }

                // For example, a category that exists but is already inactive returns false,
                // although its association, incidents, checks and approvers are still processed.
                return affectedRows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        
        /// <summary>
        ///  This function gets a incident check  model from the database based on the incident ID.
        ///  The incident check dbo contains the array of selected incidents status checks.
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public async Task<IncidentCheckDBO> GetIncidentCheckByIncidentIdAsync(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The checks column is read into ChecksString, so the raw stored text is handed to
                // the DBO unchanged.
                var sql = @"SELECT 
                                    id AS Id,
                                    incident_management_incident_id AS IncidentManagementIncidentId,
                                    checks AS ChecksString,
                                    status AS Status,
                                    created_on AS CreatedOn,
                                    created_by AS CreatedBy,
                                    modified_on AS ModifiedOn,
                                    modified_by AS ModifiedBy
                                 FROM incident_management_incident_checks
                                 WHERE incident_management_incident_id = @IncidentId AND status = @Status
                                 LIMIT 1";

                // LIMIT 1 with no ORDER BY means one active row is returned; null comes back when
                // the incident has no active checks row.
                var par = new { IncidentId = incidentId, Status = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<IncidentCheckDBO>(sql, par);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Gets an incident audit details
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>

        public async Task<AuditLogIncidentDTO> GetIncidentAuditDetails(int incidentId)
        {
            // This Status value is used only in the areas join condition, not to filter the
            // incident itself.
            var par = new { IncidentId = incidentId, Status = (int)RecordStatus.Active };
            // The query filters only by incident id, with no organisation or status condition.
            // DATE_FORMAT returns the date as text with a two-digit day, an abbreviated month
            // name, a four-digit year and 24-hour time. An inactive area leaves Area null, but the
            // incident row is still returned.
            const string sql = @"
                                  SELECT 
                                      DATE_FORMAT(i.incident_date_time, '%d-%b-%Y %H:%i') AS IncidentDateTime,
                                      il.location_name AS SiteName,
                                      c.category_name AS CategoryName,
                                      d.name AS DepartmentName,
                                      i.treatment_of_injury AS TreatmentOfInjury,
                                      i.incident_description AS Description,
                                      u.display_name AS ReportedByName,
                                      a.area_name AS Area
                                  FROM incident_management_incidents i
                                  LEFT JOIN incident_locations il ON il.id = i.site_id
                                  LEFT JOIN incident_management_incident_categories c ON c.id = i.category_id
                                  LEFT JOIN departments d ON d.id = i.department_id
                                  LEFT JOIN users u ON u.id = i.reported_by
                                  LEFT JOIN incident_management_incident_statuses st ON st.id = i.status_id
                                  LEFT JOIN areas AS a ON a.id = i.area_id AND a.status = @Status
                                  WHERE i.id = @IncidentId
                                  LIMIT 1;";

            // Runs directly on _conn without OpenConnection or CloseConnection. Returns null when
            // no incident has that id.
            return await _conn.QueryFirstOrDefaultAsync<AuditLogIncidentDTO>(sql, par).ConfigureAwait(false); ;
        }

        /// <summary>
        /// Gets a list of users' display names based on their user Ids.
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public async Task<List<string>> GetUserNamesByIds(List<int> userIds)
        {
            // Also uses _conn without the open/close pair.
            var par = new { UserIds = userIds};
            // Names come back in whatever order the database returns them and carry no ids. Ids
            // without a user row are simply absent, and repeated ids still give one name per user
            // row.
            var results = (await _conn.QueryAsync<string>(@"SELECT display_name FROM users WHERE id IN @UserIds", par));
            return results.ToList();
        }


        /// <summary>
        /// Gets a dictionaryof of users' Id and names based on their user Ids.
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, string>> GetUserIdNameMap(List<int> userIds)
        {
            // Returns early for null or empty input, so the query below never receives an empty
            // list.
            if (userIds == null || userIds.Count == 0)
                return new Dictionary<int, string>();

            var par = new { UserIds = userIds };
            const string sql = @"SELECT id AS Id, display_name AS DisplayName
                             FROM users
                             WHERE id IN @UserIds";

            // Rows are first read into UserIdName, with aliases matching its Id and DisplayName
            // members.
            var results = (await _conn.QueryAsync<UserIdName>(sql, par)).ToList();
            // ToDictionary throws if two rows share an Id. Ids with no users row do not appear as
            // keys, so callers have to handle missing entries.
            return results.ToDictionary(x => x.Id, x => x.DisplayName);
        }


        /// <summary>
        /// Gets a  list of audit log incident approvers for a specific incident.
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public async Task<List<AuditLogIncidentApproverDTO>> GetAuditLogIncidentApproversAsync(int incidentId)
        {
            // Runs on _conn without the open/close pair.
            var par = new
            {
                IncidentId = incidentId,
                Status = (int)RecordStatus.Active
            };

            // The LEFT JOIN keeps approvers whose user row is missing. COALESCE turns their name
            // into an empty string rather than null.
            const string sql = @"
                            SELECT 
                                ia.user_id AS UserId,
                                COALESCE(u.display_name, '') AS UserName,
                                ia.is_approved AS IsApproved
                            FROM incident_management_incident_approvers ia
                            LEFT JOIN users u ON u.id = ia.user_id
                            WHERE ia.incident_management_incident_id = @IncidentId
                              AND ia.status = @Status";

            // Returns every active approver of the incident, in no guaranteed order; the result is
            // empty when there are none.
            var result = await _conn.QueryAsync<AuditLogIncidentApproverDTO>(sql, par);

            return result.ToList();
        }


        /// <summary>
        /// Updates an incident management incidents status.
        /// </summary>
        /// <param name="incidentManagementIncidentStatusUpdate"></param>
        /// <returns></returns>
        public async Task<bool> UpdateIncidentManagementStatusAsync(IncidentManagementIncidentDBO incidentManagementIncidentStatusUpdate, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only status_id changes; modified_on and modified_by are left untouched.
                const string statement = @"UPDATE incident_management_incidents 
                                SET status_id = @StatusId
                                WHERE id = @Id AND organisation_id = @OrganisationId";

                // Dapper takes the parameters from the DBO's StatusId, Id and OrganisationId
                // properties. The caller's transaction is passed in, so the change commits or
                // rolls back with it. The result is false when no row matches the id and
                // organisation.
                return (await _conn.ExecuteAsync(statement, incidentManagementIncidentStatusUpdate, transaction)) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches an incident management comment based on its ID.
        /// </summary>
        /// <param name="commentId"></param>
        /// <returns></returns>
        public IncidentManagementIncidentHistoryDBO GetIncidentManagementCommentById(int commentId)
        {
            bool isOpened = false;

            try
            {
                // Only an active comment is returned; a soft-deleted comment reads as null.
                var incidentManagementCommentDbo = new
                {
                    CommentId = commentId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                /// Note: Align fields returned with IncidentManagementIncidentHistoryDBO
                const string getCommentQuery = @"
                                 SELECT
                                     imh.id AS Id,
                                     imh.entity_id AS EntityId,
                                     imh.entity_type AS EntityType,
                                     imh.comments AS Comments,
                                     imh.commented_by AS CommentedById,
                                     imh.created_on AS CreatedOn,
                                     u.display_name AS CommentedByName,
                                     imh.status AS Status,
                                     u.photo AS CreatedByPicture
                                 FROM incident_management_incident_history imh
                                 LEFT JOIN users u ON imh.commented_by = u.id
                                 WHERE imh.id = @CommentId AND imh.status = @Status
                                 LIMIT 1;";
                // The LEFT JOIN means a comment whose author has no users row still loads, with a
                // null name and picture.
                return _conn.QueryFirstOrDefault<IncidentManagementIncidentHistoryDBO>(getCommentQuery, incidentManagementCommentDbo);
            } 
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Add incident management history comments helper attachments into database.
        /// </summary>
        /// <param name="attachments"></param>
        /// <returns></returns>
        public int InsertIncidentManagementHistoryAttachments(List<IncidentManagementHistoryAttachmentDBO> attachments)
        {
            // The connection is opened before the loop and closed in finally, even if an insert
            // throws part-way.
            var isOpened = false;
            // Declared outside try so that one command object can be reused for every row.
            MySql.Data.MySqlClient.MySqlCommand insertCommand = null;
            int rowsAffected = 0;

            try
            {
                isOpened = OpenConnection();

                // The same SQL text serves every row; only the parameters change.
                insertCommand = new MySql.Data.MySqlClient.MySqlCommand
                {
                    CommandText = @"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                        VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);"
                };

                // An empty list runs no insert and returns 0. Each row is a separate statement
                // with no transaction, so rows inserted before a failure remain.
                for (int i = 0; i < attachments.Count; i++)
                {
                    // Clearing first keeps parameters from the previous row from piling up and
                    // clashing by name.
                    insertCommand.Parameters.Clear();
                    // EntityType is nullable, so .Value throws InvalidOperationException when an
                    // attachment has no entity type.
                    insertCommand.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    insertCommand.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    insertCommand.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    insertCommand.Parameters.AddWithValue("Path", attachments[i].Path);
                    insertCommand.Parameters.AddWithValue("Created", attachments[i].Created);
                    insertCommand.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    insertCommand.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    // Set on every iteration; the result would be the same if it were assigned
                    // once before the loop.
                    insertCommand.Connection = _conn;

                    // Adds each statement's row count. With three attachments and no failure, the
                    // total is 3.
                    rowsAffected += insertCommand.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(isOpened);

            }

            // Reached only when every insert succeeds; an exception leaves the method before any
            // count is returned.
            return rowsAffected;
        }


        /// <summary>
        /// Fetches a list of incident approvers based on incident Id, level and sequence.
        /// </summary>
        /// <param name="incidentId"></param>
        /// <param name="minSequence"></param>
        /// <returns></returns>
        public List<IncidentApproverDBO> GetIncidentApproversByIncidentIdSequenceAndLevel(int incidentId, int minSequence)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The INNER JOIN drops approvers whose user_id has no users row. The level filter
                // keeps all level-one approvers, but level-two approvers only when their sequence
                // is strictly above the minimum. For example, with minSequence 2, a level-two
                // approver at sequence 3 is kept and one at sequence 2 is not.
                const string searchQuery = @"
                            SELECT 
                                ia.id AS Id,
                                ia.incident_management_incident_id AS IncidentManagementIncidentId,
                                ia.mimeto_role_id AS MimetoRoleId,
                                ia.user_id AS UserId,
                                ia.is_approved AS IsApproved,
                                ia.sequence AS Sequence,
                                ia.level_of_approver AS LevelOfApprover,
                                ia.created_by AS CreatedBy,
                                ia.created_on AS CreatedOn,
                                ia.modified_by AS ModifiedBy,
                                ia.modified_on AS ModifiedOn,
                                ia.status AS Status,
                                u.display_name AS ApproverName
                            FROM incident_management_incident_approvers ia
                            INNER JOIN users u ON ia.user_id = u.id
                            WHERE ia.incident_management_incident_id = @IncidentId
                              AND ia.status = @Status
                              AND (
                                    (ia.level_of_approver = @Level1) 
                                    OR (ia.level_of_approver = @Level2 AND ia.sequence > @MinSequence)
                                  );";

                // Levels are compared as the enum names produced by ToString, so the
                // level_of_approver column must store those exact names.
                var par = new
                {
                    IncidentId = incidentId,
                    MinSequence = minSequence,
                    Level1 = IncidentApproverLevel.LevelOne.ToString(),
                    Level2 = IncidentApproverLevel.LevelTwo.ToString(),
                    Status = (int)RecordStatus.Active
                };

                // Runs synchronously; ToList materialises the rows before the connection is
                // closed.
                var fetchedApprovers = _conn.Query<IncidentApproverDBO>(searchQuery, par);

                return fetchedApprovers.ToList();
            }
            finally 
            { 
                CloseConnection(isOpened); 
            }
        }


        /// <summary>
        /// Updates an incident status
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="incidentId"></param>
        /// <param name="incidentStatusId"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task<bool> UpdateIncidentStatusAsync(int orgId, 
            int incidentId, int incidentStatusId, int modifiedBy, IDbTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // ModifiedOn is taken as UTC at call time, not from the database clock.
                var par = new 
                { 
                    StatusId = incidentStatusId, 
                    Id = incidentId, 
                    OrganisationId = orgId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                // Unlike UpdateIncidentManagementStatusAsync, this statement also stamps
                // modified_on and modified_by.
                const string statement = @"UPDATE incident_management_incidents 
                         SET status_id = @StatusId,
                             modified_on = @ModifiedOn,
                             modified_by = @ModifiedBy
                         WHERE id = @Id AND organisation_id = @OrganisationId";

                // False when no incident matches both the id and the organisation. The update runs
                // inside the caller's transaction.
                var resp = (await _conn.ExecuteAsync(statement, par, transaction)) > 0;

                return resp;
            }
            finally 
            { 
                CloseConnection(isOpened); 
            }
        }

        /// <summary>
        /// Fetches the next incident status based on its position and organisation Id.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="organisationId"></param>
        /// <returns></returns>
        public async Task<IncidentStatusDBO> GetIncidentStatusByPosition(int position, int organisationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Statuses are scoped per organisation and addressed by their position number.
                var par = new 
                { 
                        Position = position, 
                        OrganisationId = organisationId, 
                        ActiveStatus = (int)RecordStatus.Active
                };

                const string sql = @"
                                SELECT 
                                    id AS Id,
                                    name AS Name,
                                    past_tense_name AS PastTenseName,
                                    position AS Position,
                                    organisation_id AS OrganisationId,
                                    status AS Status,
                                    created_on AS CreatedOn,
                                    created_by AS CreatedBy,
                                    modified_on AS ModifiedOn,
                                    modified_by AS ModifiedBy
                                FROM incident_management_incident_statuses
                                WHERE position = @Position AND organisation_id = @OrganisationId AND status = @ActiveStatus";

                // Returns the first matching active status, or null when none sits at that
                // position, for example past the last one.
                return await _conn.QueryFirstOrDefaultAsync<IncidentStatusDBO>(sql, par);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// One active investigation of the organisation with its status, category and incident
        /// uid, or null. Approvers and checks are read separately.
        /// </summary>
        public async Task<InvestigationResponseDTO> GetInvestigationByIdAsync(int orgId, int investigationId)
        {
            bool isOpened = false;
            try
            {
                // LEFT JOINs keep the investigation even when its status, category or incident row
                // is missing; the related names then come back null. Approvers and checks are not
                // joined here.
                const string sql = @"SELECT inv.id AS Id,
                                            inv.investigation_uid AS InvestigationUid,
                                            inv.incident_id AS IncidentId,
                                            inv.organisation_id AS OrganisationId,
                                            inv.investigation_category_id AS InvestigationCategoryId,
                                            cat.category_name AS InvestigationCategoryName,
                                            inv.status_id AS StatusId,
                                            st.name AS StatusName,
                                            st.past_tense_name AS StatusPastTenseName,
                                            i.uid AS IncidentUid,
                                            inv.created_by AS CreatedBy,
                                            inv.created_on AS CreatedOn,
                                            inv.modified_by AS ModifiedBy,
                                            inv.modified_on AS ModifiedOn,
                                            inv.status AS Status
                                     FROM incident_management_investigation inv
                                     LEFT JOIN incident_management_investigation_statuses st ON st.id = inv.status_id
                                     LEFT JOIN incident_management_investigation_category cat ON cat.id = inv.investigation_category_id
                                     LEFT JOIN incident_management_incidents i ON i.id = inv.incident_id
                                     WHERE inv.id = @InvestigationId
                                       AND inv.organisation_id = @OrgId
                                       AND inv.status = @Status";

                isOpened = OpenConnection();
                // Null when the investigation does not exist, belongs to another organisation, or
                // is not active.
                return await _conn.QueryFirstOrDefaultAsync<InvestigationResponseDTO>(sql, new
                {
                    InvestigationId = investigationId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The stored checks JSON of an investigation (its active checks row), or null.
        /// </summary>
        public async Task<string> GetInvestigationChecksByInvestigationIdAsync(int investigationId)
        {
            bool isOpened = false;
            try
            {
                // ORDER BY id DESC with LIMIT 1 picks the most recently inserted active checks row
                // when there are several.
                const string sql = @"SELECT ic.checks
                                     FROM incident_management_investigation_checks ic
                                     WHERE ic.investigation_id = @InvestigationId
                                       AND ic.status = @Status
                                     ORDER BY ic.id DESC
                                     LIMIT 1";

                isOpened = OpenConnection();
                // Returns the stored checks text as-is, or null when the investigation has no
                // active checks row.
                return await _conn.QueryFirstOrDefaultAsync<string>(sql, new
                {
                    InvestigationId = investigationId,
                    Status = (int)RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The investigation's active approvers in approval order, with their names.
        /// </summary>
        public async Task<List<InvestigationApproverDTO>> GetInvestigationApproversByInvestigationIdAsync(int investigationId)
        {
            bool isOpened = false;
            try
            {
                // Ordering by sequence puts approvers in approval order; ia.id breaks ties, so
                // approvers sharing a sequence keep a stable order. The LEFT JOIN keeps approvers
                // with no users row, with a null name.
                const string sql = @"SELECT ia.id AS Id,
                                            ia.mimeto_role_id AS MimetoRoleId,
                                            ia.user_id AS UserId,
                                            ia.is_approved AS IsApproved,
                                            ia.action_date AS ActionDate,
                                            ia.sequence AS Sequence,
                                            ia.level_of_approver AS LevelOfApprover,
                                            u.display_name AS ApproverName
                                     FROM incident_management_investigation_approvers ia
                                     LEFT JOIN users u ON u.id = ia.user_id
                                     WHERE ia.investigation_id = @InvestigationId
                                       AND ia.status = @Status
                                     ORDER BY ia.sequence, ia.id";

                isOpened = OpenConnection();
                // The result is an empty list, not null, when the investigation has no active
                // approvers.
                return (await _conn.QueryAsync<InvestigationApproverDTO>(sql, new
                {
                    InvestigationId = investigationId,
                    Status = (int)RecordStatus.Active
                }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Incident counts of the organisation per site and calendar day for the given
        /// categories, over whole days from startDate to endDate (by incident date), for the
        /// daily site KPIs.
        /// </summary>
        public async Task<List<IncidentCountDTO>> GetIncidentCountByCategoryIds(int orgId, List<int> categoryIds, DateTime startDate, DateTime endDate)
        {
            // Returns an empty list without touching the database when no categories are given.
            if (categoryIds == null || !categoryIds.Any())
                return new List<IncidentCountDTO>();

            bool isOpened = false;
            try
            {
                // The upper bound is midnight of the day after EndDate minus one second, which
                // makes the range cover the whole end day. For example, a range from day 1 to day
                // 3 covers day 1 at 00:00:00 through day 3 at 23:59:59. Grouping by site and DATE
                // gives one row per site per day; days with no incidents produce no row.
                const string query = @"
                            SELECT site_id AS SiteId,
                                   DATE(incident_date_time) AS IncidentDate,
                                   COUNT(*) AS Count
                            FROM incident_management_incidents
                            WHERE organisation_id = @OrgId
                              AND status = @Status
                              AND category_id IN @CategoryIds
                              AND incident_date_time BETWEEN @StartDate
                                                         AND DATE_ADD(@EndDate, INTERVAL 1 DAY) - INTERVAL 1 SECOND
                            GROUP BY site_id, DATE(incident_date_time);";

                isOpened = OpenConnection();
                // .Date strips the time from both arguments, so a startDate at 15:00 still counts
                // from midnight of that day.
                var result = await _conn.QueryAsync<IncidentCountDTO>(query, new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    CategoryIds = categoryIds,
                    StartDate = startDate.Date,
                    EndDate = endDate.Date
                }).ConfigureAwait(false);
                // Rows come back in the database's grouping order, with no ORDER BY applied.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

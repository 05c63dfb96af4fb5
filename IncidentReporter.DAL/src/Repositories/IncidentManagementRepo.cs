/*
 * Reads and writes incident-management data in MySQL through Dapper: attachments, investigation
 * statuses, approvers, comment history, notification details and the site associations of
 * categories. Most methods follow one pattern: they take a flag from OpenConnection, run a single
 * Dapper call on the inherited _conn, and hand the flag to CloseConnection in a finally block.
 * Removals other than attachments are soft: they set a status column to RecordStatus.Inactive, and
 * reads that filter on RecordStatus.Active then stop returning those rows. No method starts a
 * transaction, so multi-step removals run as separate commands whose order is left to the caller.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo : BaseRepo
    {
        /// <summary>
        /// One constructor builds from a connection string and the other takes an existing
        /// MySqlConnection; either way, every method below runs on the _conn that BaseRepo holds.
        /// </summary>
        public IncidentManagementRepo(string connectionString) : base(connectionString) { }
        public IncidentManagementRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Inserts one row per attachment, each with its own Execute, and sums the counts Execute
        /// returns, so three attachments that each insert one row give 3. Null or empty input
        /// returns 0 without touching the connection.
        /// </summary>
        public int InsertInsvestigationAttachments(List<InvestigationAttachmentDBO> attachments)
        {
            if (attachments == null || attachments.Count == 0)
                return 0;

            // isOpened starts false, so if OpenConnection itself throws, the finally block still
            // passes a defined value to CloseConnection.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                int totalInserted = 0;

                foreach (var attachment in attachments)
                {
                // No transaction wraps the loop. If a later row fails, for example an attachment
                // whose EntityType or EntityId is null so that .Value throws
                // InvalidOperationException, the rows inserted earlier stay in the table and no
                // count is returned.
                totalInserted += _conn.Execute(
                    @"INSERT INTO attachments (entity_type, entity_id, 
                         attachment_type, path, created, created_by, file_name)
                         VALUES (@EntityType, @EntityId, @AttachmentTypeName, @Path, @Created, @CreatedBy, @FileName);",
                     new
                     {
                         EntityType = (int)attachment.EntityType.Value,
                         EntityId = attachment.EntityId.Value,
                         AttachmentTypeName = attachment.AttachmentTypeName,
                         Path = attachment.Path,
                         Created = attachment.Created,
                         CreatedBy = attachment.CreatedBy,
                         FileName = attachment.FileName,
                     }
                );
                }

                return totalInserted;
            }
            finally
            {
                // Runs whether the loop completes or throws, handing back the flag OpenConnection
                // returned.
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads attachments whose id is in the list. Null or empty input returns a new empty list
        /// without opening the connection, so callers never receive null.
        /// </summary>
        public async Task<List<InvestigationAttachmentDBO>> GetAttachmentsByIdsAsync(List<int> ids)
        {
            if (ids == null || !ids.Any())
                return new List<InvestigationAttachmentDBO>();

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Dapper fills InvestigationAttachmentDBO members by matching these aliases to
                // member names; a column with no matching member is ignored.
                var query = @"
            SELECT 
                id AS Id,
                entity_type AS EntityType,
                entity_id AS EntityId,
                attachment_type AS AttachmentType,
                path AS Path,
                created_by AS CreatedBy,
                created AS Created,
                file_name AS FileName
            FROM attachments
            WHERE id IN @Ids;";

                // Dapper expands @Ids into one parameter per list element, so ids [4, 9] become an
                // IN list of two placeholders. Ids with no row are simply absent from the result,
                // and there is no ORDER BY, so rows come back in database order.
                var attachments = await _conn.QueryAsync<InvestigationAttachmentDBO>(query, new { Ids = ids });

                return attachments.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes rows with a real DELETE, unlike the status updates further down, and returns
        /// early on null or empty input without opening the connection.
        /// </summary>
        public async Task DeleteAttachmentsBatchAsync(List<int> attachmentIds)
        {
            if (attachmentIds == null || !attachmentIds.Any())
                return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
            DELETE FROM attachments
            WHERE id IN @Ids;";

                // The affected-row count from ExecuteAsync is discarded, so the caller cannot tell
                // how many of the ids existed.
                await _conn.ExecuteAsync(query, new { Ids = attachmentIds });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds an audit snapshot holding only the investigation's current status name, read
        /// within the given organisation.
        /// </summary>
        public async Task<AuditLogInvestigationUpdateDTO> BuildExistingInvestigationAuditSnapshotAsync(int orgId, int investigationId)
        {
            // The LEFT JOIN keeps the investigation row even when status_id matches no status,
            // which yields a null name. The organisation_id filter stops an id belonging to
            // another organisation from returning its status.
            string investigationQuery = @"
        SELECT s.name 
        FROM incident_management_investigation i
        LEFT JOIN incident_management_investigation_statuses s ON s.id = i.status_id
        WHERE i.id = @InvestigationId AND i.organisation_id = @OrgId;";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // ExecuteScalarAsync takes the first column of the first row, so a missing
                // investigation and an unmatched status both give a null InvestigationStatus
                // rather than an exception.
                var investigationStatus =
                    await _conn.ExecuteScalarAsync<string>(investigationQuery,
                        new { InvestigationId = investigationId, OrgId = orgId });

                // Only InvestigationStatus is set; every other member of the DTO keeps its
                // default.
                var snapshot = new AuditLogInvestigationUpdateDTO
                {
                    InvestigationStatus = investigationStatus,
                };
                return snapshot;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the active history rows for one entity, newest first. The entity type is sent as
        /// its enum name through ToString, so entity_type is compared with text rather than with
        /// the enum's number.
        /// </summary>
        public List<InvestigationHistoryDBO> GetInvestigationHistoryByEntityIdAndType(int entityId, InvestigationCommentEntityType type)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOIN on users keeps comments whose author has no user row, leaving
                // CommentedByName null. RecordStatus.Active is passed as an enum, which Dapper
                // sends as its underlying integer, the same value the (int) casts elsewhere send.
                var queryResults = _conn.Query<InvestigationHistoryDBO>(@"SELECT 
                            ih.id AS Id, 
                            ih.entity_id AS EntityId,
                            ih.entity_type AS EntityType,
                            ih.comments AS Comment,
                            ih.created_on AS CreatedOn,
                            ih.commented_by AS CommentedBy,
                            ih.status AS Status,
                            u.display_name AS CommentedByName
                         FROM incident_management_investigation_history ih
                         LEFT JOIN users u ON ih.commented_by = u.id
                         WHERE ih.entity_id = @EntityId 
                           AND ih.entity_type = @EntityType 
                           AND ih.status = @Status
                         ORDER BY ih.created_on DESC;", new
                {
                    EntityId = entityId,
                    EntityType = type.ToString(),
                    Status = RecordStatus.Active
                }).ToList();

                return queryResults;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Matches entity_type against the enum's underlying int.
        /// InsertInsvestigationAttachments writes the same column as an int cast. The two only
        /// agree if the stored form matches what each side sends.
        /// </summary>
        public async Task<List<InvestigationAttachmentDBO>> GetAttachmentsByEntityAsync(int entityId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // There is no status filter and no ORDER BY, so every stored attachment for the
                // entity comes back in database order, and an entity with none yields an empty
                // list.
                var result = await _conn.QueryAsync<InvestigationAttachmentDBO>(@"SELECT 
                            a.id as Id,
                            a.entity_type as EntityType,
                            a.entity_id as EntityId,
                            a.attachment_type as AttachmentTypeName,
                            a.path as Path,
                            a.created as Created,
                            a.created_by as CreatedBy,
                            a.file_name as FileName
                         FROM attachments a
                         WHERE a.entity_id = @EntityId AND a.entity_type = @EntityType",
               new { EntityId = entityId, EntityType = (int)entityType });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists the organisation's active investigation statuses ordered by position ascending, so
        /// position 1 comes before position 2. The parameters are built before OpenConnection, so
        /// the flag is still false if building them were to throw.
        /// </summary>
        public async Task<List<InvestigationtStatusDBO>> GetInvestigationStatusesByOrgId(int orgId)
        {
            var currentStatus = RecordStatus.Active;
            bool isOpened = false;
            try
            {
                var paras = new
                {
                    OrgId = orgId,
                    Status = currentStatus
                };

                isOpened = OpenConnection();
                var queryResults = await _conn.QueryAsync<InvestigationtStatusDBO>(@"
                                    SELECT
                                    id AS Id,
                                    organisation_id AS OrganisationId,
                                    name AS Name,
                                    past_tense_name AS PastTenseName,
                                    status AS Status,
                                    position AS Position,
                                    created_on AS CreatedOn,
                                    created_by AS CreatedBy,
                                    modified_on AS ModifiedOn,
                                    modified_by AS ModifiedBy
                                    FROM incident_management_investigation_statuses
                                    WHERE organisation_id = @OrgId
                                    AND status = @Status
                                    ORDER BY position ASC;", paras);

                return queryResults.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Gathers incident data for a notification in one query. It returns null from
        /// QueryFirstOrDefault when no active incident has this id in the organisation, but returns
        /// a new empty DTO when the query throws, so callers see two different shapes for
        /// "nothing".
        /// </summary>
        public async Task<IncidentNotificationDetailsDTO> GetIncidentNotificationDetailsAsync(int organisationId, int incidentId)
        {
           bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The await keeps the finally block from running until the query has finished;
                // returning the task without awaiting it would let CloseConnection run mid-query,
                // and the catch would miss its exceptions. The checks join tests status in its ON
                // clause, so inactive checks leave ConfigChecks null instead of dropping the
                // incident. If several investigations point at the incident, only the first row
                // returned is kept.
                return await _conn.QueryFirstOrDefaultAsync<IncidentNotificationDetailsDTO>(
                    @"
                                SELECT 
                                    inc.id AS Id,
                                    inc.uid AS Uid,
                                    inc.reported_by AS ReportedById,
                                    inc.created_on AS CreatedOn,
                                    inc.status_id AS StatusId,
                                    u.display_name AS ReportedByName,
                                    inc.category_id AS CategoryId,
                                    cat.category_name AS CategoryName,
                                    inc.incident_date_time AS IncidentDateTime,
                                    inc.site_id AS SiteId,
                                    site.location_name AS SiteName,
                                    inc.department_id AS DepartmentId,
                                    dept.name AS DepartmentName,
                                    inc.incident_description AS IncidentDescription,
                                    inc.treatment_of_injury AS TreatmentOfInjury,
                                    inv.id AS InvestigationId,
                                    inc.status_id AS StatusId,
                                    inv.status_id AS InvestigationStatusId,
                                    checks.checks AS ConfigChecks
                                FROM incident_management_incidents inc
                                LEFT JOIN users u ON u.id = inc.reported_by
                                LEFT JOIN incident_management_incident_categories cat ON cat.id = inc.category_id
                                LEFT JOIN incident_locations site ON site.id = inc.site_id
                                LEFT JOIN departments dept ON dept.id = inc.department_id
                                LEFT JOIN incident_management_investigation inv ON inv.incident_id = inc.id
                                LEFT JOIN incident_management_incident_checks checks ON checks.incident_management_incident_id = inc.id AND checks.status = @Status
                                WHERE inc.id = @IncidentId AND inc.organisation_id = @OrgId AND inc.status = @Status",
                    new
                    {
                        IncidentId = incidentId,
                        OrgId = organisationId,
                        Status = (int)RecordStatus.Active
                    });
            }
            catch (Exception ex)
            {
                // Only the message is written to the console. The exception type and stack trace
                // are lost, and the exception does not reach the caller.
                Console.WriteLine(ex.Message);
                return new IncidentNotificationDetailsDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Fetches one active approver for an incident at a given sequence and level. The INNER
        /// JOIN on users drops an approver whose user_id has no user row. The level is sent as its
        /// enum name, so level_of_approver is compared as text. LIMIT 1 with no ORDER BY returns
        /// whichever match the database yields first, and the result is null when nothing matches.
        /// </summary>
        public IncidentApproverDBO GetIncidentApproverByIncidentIdSequenceAndLevel(int incidentId, int sequence, IncidentApproverLevel levelOfApprover)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return _conn.QueryFirstOrDefault<IncidentApproverDBO>(
                    @"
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
                            AND ia.sequence = @Sequence
                            AND ia.level_of_approver = @LevelOfApprover
                            AND ia.status = @Status
                            LIMIT 1;",
                    new
                    {
                        IncidentId = incidentId,
                        Sequence = sequence,
                        LevelOfApprover = levelOfApprover.ToString(),
                        Status = (int)RecordStatus.Active
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Looks up one status by id, limited to the organisation and to active rows, so an
        /// inactive status or one from another organisation gives null, just like a missing id.
        /// </summary>
        public async Task<InvestigationStatusDBO> GetInvestigationStatusById(int id, int organisationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<InvestigationStatusDBO>(
                    @"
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
                                FROM incident_management_investigation_statuses
                                WHERE id = @Id AND organisation_id = @OrganisationId AND status = @ActiveStatus",
                    new
                    {
                        Id = id,
                        OrganisationId = organisationId,
                        ActiveStatus = RecordStatus.Active
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Uses the same columns and filters as GetInvestigationStatusById but matches on name. If
        /// several active rows in one organisation share a name, QueryFirstOrDefault returns the
        /// first the database yields.
        /// </summary>
        public async Task<InvestigationStatusDBO> GetInvestigationStatusByNameAsync(string statusName, int organisationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // ConfigureAwait(false) lets the continuation, including the finally block with
                // CloseConnection, run without returning to the captured synchronization context.
                return await _conn.QueryFirstOrDefaultAsync<InvestigationStatusDBO>(
                    @"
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
                                FROM incident_management_investigation_statuses
                                WHERE name = @StatusName 
                                AND organisation_id = @OrganisationId 
                                AND status = @ActiveStatus",
                    new
                    {
                        StatusName = statusName,
                        OrganisationId = organisationId,
                        ActiveStatus = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Works like GetIncidentApproverByIncidentIdSequenceAndLevel but against the investigation
        /// approvers table, matching investigation_id to the first argument. It uses the same INNER
        /// JOIN on users, sends the level as its enum name, applies LIMIT 1 and returns null when
        /// nothing matches.
        /// </summary>
        public InvestigationApproverDBO GetInvestigationApproverByIncidentIdSequenceAndLevel(int investigationId, int sequence, InvestigationApproverLevel levelOfApprover)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return _conn.QueryFirstOrDefault<InvestigationApproverDBO>(
                    @"
                            SELECT 
                                ia.id AS Id,
                                ia.investigation_id AS InvestigationId,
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
                            FROM incident_management_investigation_approvers ia
                            INNER JOIN users u ON ia.user_id = u.id
                            WHERE ia.investigation_id = @InvestigationId
                            AND ia.sequence = @Sequence
                            AND ia.level_of_approver = @LevelOfApprover
                            AND ia.status = @Status
                            LIMIT 1;",
                    new
                    {
                        InvestigationId = investigationId,
                        Sequence = sequence,
                        LevelOfApprover = levelOfApprover.ToString(),
                        Status = (int)RecordStatus.Active
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public async Task<InvestigationNotificationDetailsDTO> GetInvestigationNotificationDetailsAsync(int organisationId, int investigationId)
        {
               bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<InvestigationNotificationDetailsDTO>(
                    @"
                        SELECT 
                            inv.id AS Id,
                            inv.investigation_uid AS Uid,
                            inv.created_by AS CreatedBy,
                            u.display_name AS CreatorName,
                            cat.category_name AS InvestigationCategoryName,

                            site.location_name AS SiteName,
                            inc.incident_description AS IncidentDescription,
                            dept.name AS DepartmentName

                        FROM incident_management_investigation inv
                        INNER JOIN incident_management_incidents inc ON inc.id = inv.incident_id

                        LEFT JOIN users u ON u.id = inv.created_by
                        LEFT JOIN incident_management_investigation_category cat ON cat.id = inv.investigation_category_id
                        LEFT JOIN incident_locations site ON site.id = inc.site_id
                        LEFT JOIN departments dept ON dept.id = inc.department_id

                        WHERE inv.id = @InvestigationId 
                          AND inv.organisation_id = @OrgId 
                          AND inv.status = @Status
                          AND inc.status = @Status",
                    new
                    {
                        InvestigationId = investigationId,
                        OrgId = organisationId,
                        Status = (int)RecordStatus.Active
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Soft-removes every approver row of one investigation by setting its status to Inactive,
        /// and returns the count Execute reports. Reads that filter on Active, such as
        /// GetInvestigationApproverByIncidentIdSequenceAndLevel, then stop seeing those rows.
        /// </summary>
        public int DeleteInvestigationFromInvestigationApprovers(int investigationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationId = investigationId
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation_approvers AS im
                                 SET im.status = @Status
                                 WHERE im.investigation_id = @InvestigationId;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inactivates the investigation row itself. Its approvers and checks are updated by the
        /// sibling methods, each in its own command with nothing linking them, so a failure between
        /// calls leaves the set partly inactivated.
        /// </summary>
        public int DeleteInvestigationFromInvestigation(int investigationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationId = investigationId
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation AS im
                                 SET im.status = @Status
                                 WHERE im.id = @InvestigationId;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Applies the same soft removal to the checks table, keyed by investigation_id; an
        /// investigation with no checks gives 0.
        /// </summary>
        public int DeleteInvestigationFromInvestigationChecks(int investigationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationId = investigationId
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation_checks AS im
                                 SET im.status = @Status
                                 WHERE im.investigation_id = @InvestigationId;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of the active investigations in one category of one organisation. The
        /// List&lt;int&gt; result has the shape that the three batch methods below accept.
        /// </summary>
        public List<int> GetInvestigationIdsByCategoryId(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Active,
                    CategoryId = categoryId,
                    OrgId = orgId
                };

                var results = _conn.Query<int>(@"SELECT im.id 
                                FROM incident_management_investigation AS im
                                WHERE im.organisation_id = @OrgId AND 
                                im.investigation_category_id = @CategoryId AND
                                im.status = @Status;", paras);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public int DeleteInvestigationsFromInvestigationChecks(List<int> investigationIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationIds = investigationIds
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation_checks AS im
                                 SET im.status = @Status
                                 WHERE im.investigation_id IN @InvestigationIds;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Batch form for approvers, using the same IN expansion. It returns the total row count
        /// the update reports across all the listed investigations.
        /// </summary>
        public int DeleteInvestigationsFromInvestigationApprovers(List<int> investigationIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationIds = investigationIds
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation_approvers AS im
                                 SET im.status = @Status
                                 WHERE im.investigation_id IN @InvestigationIds;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Batch form for the investigation rows themselves, matched on id rather than on
        /// investigation_id.
        /// </summary>
        public int DeleteInvestigationsByInvestigationIds(List<int> investigationIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    InvestigationIds = investigationIds
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation AS im
                                 SET im.status = @Status
                                 WHERE im.id IN @InvestigationIds;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Soft-removes the category row only. Its investigations and its site associations go
        /// through separate calls, such as GetInvestigationIdsByCategoryId with the batch methods,
        /// and DeleteInvestigationCategorySitesByCategoryId.
        /// </summary>
        public int DeleteInvestigationCategoryByCategoryId(int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    CategoryId = categoryId
                };

                var results = _conn.Execute(@"UPDATE incident_management_investigation_category AS im
                                 SET im.status = @Status
                                 WHERE im.id = @CategoryId;", paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inactivates a category's site associations and stamps updated_on with DateTime.UtcNow,
        /// so the stored time is UTC. module_type_id holds the category id and module_id is matched
        /// to the fixed 500, the value GetExistingSitesByInvestigationCategoryId reads with, so
        /// rows updated here drop out of that lookup.
        /// </summary>
        public int DeleteInvestigationCategorySitesByCategoryId(int categoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var paras = new
                {
                    Status = (int)RecordStatus.Inactive,
                    UpdatedOn = DateTime.UtcNow,
                    CategoryId = categoryId,
                    InvestigationModuleId = 500
                };

                var results = _conn.Execute(
                    @"UPDATE site_module_association
                                SET status = @Status,
                                        updated_on = @UpdatedOn
                                WHERE module_type_id = @CategoryId
                                    AND module_id = @InvestigationModuleId;",
                    paras);

                return results;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns active site ids for a category, finding the module row through a subquery on the
        /// name "Incident Management" rather than a fixed id. If no module has that name, the
        /// subquery yields NULL, the equality never holds and the list is empty; if several do,
        /// LIMIT 1 takes one.
        /// </summary>
        public List<int> GetExistingSitesByCategoryId(int categoryId)
        {
            bool isOpened = false;
            try
            {
                var paras = new
                {
                    CategoryId = categoryId,
                    Status = (int)RecordStatus.Active,
                    ModuleName = "Incident Management"
                };

                var sql = @"SELECT site_id
                    FROM site_module_association
                    WHERE module_type_id = @CategoryId
                        AND module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND status = @Status;";

                var results = _conn.Query<int>(sql, paras);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same lookup as GetExistingSitesByCategoryId, but with module_id fixed at 500 instead of
        /// resolved by name. Neither query uses DISTINCT, so a site associated twice appears twice.
        /// </summary>
        public List<int> GetExistingSitesByInvestigationCategoryId(int categoryId)
        {
            bool isOpened = false;
            try
            {
                var paras = new
                {
                    CategoryId = categoryId,
                    Status = (int)RecordStatus.Active,
                    InvestigationModuleId = 500
                };

                var sql = @"SELECT site_id
                    FROM site_module_association
                    WHERE module_type_id = @CategoryId
                        AND module_id = @InvestigationModuleId
                        AND status = @Status;";

                var results = _conn.Query<int>(sql, paras);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts an incident comment and returns its new id. Both statements run in one command
        /// on the same connection, so LAST_INSERT_ID gives the auto-increment id this INSERT
        /// generated, and ExecuteScalarAsync reads that single value.
        /// </summary>
        public async Task<int> AddIncidentManagementIncidentComment(IncidentManagementIncidentHistoryDBO request)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The anonymous object takes its member names from the request properties, so
                // @CommentedById binds request.CommentedById; renaming a property means renaming
                // its placeholder too. Columns not listed, such as created_on and status, get
                // whatever the table supplies.
                return await _conn.ExecuteScalarAsync<int>(
                    @"
                                 INSERT INTO incident_management_incident_history (entity_id, entity_type, comments, commented_by) 
                                 VALUES (@EntityId, @EntityType, @Comments, @CommentedById);
                                 SELECT LAST_INSERT_ID();",
                    new
                    {
                        request.EntityId,
                        request.EntityType,
                        request.Comments,
                        request.CommentedById
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Uses the same insert-then-LAST_INSERT_ID pattern for investigation comments and also
        /// writes created_by from request.CreatedBy. These are the rows
        /// GetInvestigationHistoryByEntityIdAndType reads back.
        /// </summary>
        public async Task<int> AddIncidentManagementInvstigationComment(IncidentManagementInvestigationHistoryDBO request)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return await _conn.ExecuteScalarAsync<int>(
                    @"
                                 INSERT INTO incident_management_investigation_history (entity_id, entity_type, comments, commented_by, created_by) 
                                 VALUES (@EntityId, @EntityType, @Comments, @CommentedById, @CreatedBy);
                                 SELECT LAST_INSERT_ID();",
                    new
                    {
                        request.EntityId,
                        request.EntityType,
                        request.Comments,
                        request.CommentedById,
                        request.CreatedBy
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads incident comment history for one entity, newest first, with the author's name and
        /// photo from a LEFT JOIN on users. The enum is passed as is, so Dapper sends its
        /// underlying integer. GetInvestigationHistoryByEntityIdAndType sends its enum as a name
        /// string instead, so each entity_type column must hold the form its query sends.
        /// </summary>
        public List<IncidentManagementIncidentHistoryDBO> GetIncidentManagementIncidentHistoryByEntityIdAndType(int entityId, IncidentManagementIncidentCommentEntityType type)
        {
            bool isOpened = false;
            try
            {
                var paras = new
                {
                    EntityId = entityId,
                    EntityType = type,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = _conn.Query<IncidentManagementIncidentHistoryDBO>(@"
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
                            WHERE imh.entity_id = @EntityId
                                AND imh.entity_type = @EntityType
                                AND imh.status = @Status
                            ORDER BY imh.created_on DESC;", paras);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes audit-log, comment, attachment and transition rows in MySQL through Dapper, on
 * a connection supplied through BaseRepo. Every method has the same shape: call OpenConnection,
 * run one SQL command, then pass the flag it returned to CloseConnection in a finally block, so
 * that step runs whether the command succeeds or throws. Each insert sends the INSERT and SELECT
 * LAST_INSERT_ID() as one batch and returns the new row's id. Three of the read methods keep only
 * active rows and left-join users for the author's display name. The Hira signature lookup also
 * scans comment text with two static regexes declared at the end of the class.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Stateless apart from the inherited connection, so the methods can be called in any order;
    /// each one opens and closes around its own query.
    /// </summary>
    public class AuditLogHistoryRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors only forward to BaseRepo, one with a ready connection and one with a
        /// connection string.
        /// </summary>
        public AuditLogHistoryRepo(MySqlConnection conn) : base(conn)
        {
        }

        public AuditLogHistoryRepo(string connectionString) : base(connectionString)
        {
        }

        public async Task<int> InsertAuditLogAsync(AuditLogHistoryDbo auditLog)
        {
            // Starts false so that, if OpenConnection throws, CloseConnection still receives a
            // defined value.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // ExecuteScalarAsync returns the first column of the first result set. The INSERT
                // yields none, so the value comes from SELECT LAST_INSERT_ID(), which MySQL tracks
                // per connection. That is why both statements must run in this one call on the
                // same connection. Parameters bind by name to the matching properties of auditLog.
                var result = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO audit_log_history 
                    (
                        module_id, entity_id, entity_type, organisation_id, 
                        comments, old_value, new_value, created_by, created_on, status
                    ) 
                    VALUES 
                    (
                        @ModuleId, @EntityId, @EntityType, @OrganisationId, @Comments, 
                        @OldValue, @NewValue, @CreatedBy, @CreatedOn, @Status
                    );
                    SELECT LAST_INSERT_ID();", auditLog).ConfigureAwait(false);
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns audit entries for one entity in one module and organisation, newest first,
        /// limited to active rows.
        /// </summary>
        public async Task<List<AuditLogHistoryDbo>> GetAuditLogsByEntityModuleAndTypeAsync(int moduleId, int entityId, AuditLogEntityType entityType, int organisationId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // entityType is sent as its enum name via ToString(), so the stored entity_type
                // text must match that name exactly. The LEFT JOIN keeps entries whose created_by
                // has no users row; CommentedByName and CreatedByPicture are then null.
                var result = await _conn.QueryAsync<AuditLogHistoryDbo>(@"
                    SELECT 
                        alh.id AS Id,
                        alh.module_id AS ModuleId,
                        alh.entity_id AS EntityId,
                        alh.entity_type AS EntityType,
                        alh.organisation_id AS OrganisationId,
                        alh.comments AS Comments,
                        alh.old_value AS OldValue,
                        alh.new_value AS NewValue,
                        alh.created_on AS CreatedOn,
                        alh.modified_on AS ModifiedOn,
                        alh.created_by AS CreatedBy,
                        alh.modified_by AS ModifiedBy,
                        alh.status AS Status,
                        u.display_name AS CommentedByName,
                        u.photo AS CreatedByPicture
                    FROM audit_log_history AS alh
                    LEFT JOIN users AS u ON alh.created_by = u.id
                    WHERE alh.module_id = @ModuleId 
                        AND alh.entity_id = @EntityId 
                        AND alh.entity_type = @EntityType
                        AND alh.organisation_id = @OrganisationId
                        AND alh.status = @Status
                    ORDER BY alh.created_on DESC;", new { ModuleId = moduleId, EntityId = entityId, EntityType = entityType.ToString(), OrganisationId = organisationId, Status = RecordStatus.Active }).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes to entity_comments, not audit_log_history. Only the columns listed in the SQL are
        /// stored, so OldValue and NewValue on the passed object are not saved here.
        /// </summary>
        public async Task<int> InsertEntityCommentAsync(AuditLogHistoryDbo comment)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO entity_comments 
                    (
                        module_id, entity_id, entity_type, organisation_id, 
                        comments, created_by, created_on, status
                    ) 
                    VALUES 
                    (
                        @ModuleId, @EntityId, @EntityType, @OrganisationId, 
                        @Comments, @CreatedBy, @CreatedOn, @Status
                    );
                    SELECT LAST_INSERT_ID();", comment).ConfigureAwait(false);
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads who submitted and who published a risk assessment, and when, from the
        /// "Hira Status" comments stored in risk_assessment_history.
        /// </summary>
        public async Task<HiraSignatureFallbackInfo> GetHiraSignatureFallbackInfoAsync(int riskAssessmentId, int organisationId)
        {
            var info = new HiraSignatureFallbackInfo();
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The comment text is parsed for "Hira Status set to 'Submit'" / "... 'Publish'".
                var rows = await _conn.QueryAsync<RiskAssessmentHistoryDBO>(@"
            SELECT
                rah.created_on   AS CreatedOn,
                rah.commented_by AS CommentedBy,
                rah.comments     AS Comments,
                u.display_name   AS CommentedByDisplayName
            FROM risk_assessment_history AS rah
            LEFT JOIN users AS u ON rah.commented_by = u.id
            WHERE rah.entity_id   = @EntityId
              AND rah.entity_type = @EntityType
              AND rah.status      = @Status
              AND rah.comments LIKE '%Hira Status%'
            ORDER BY rah.created_on ASC;",
                    new { EntityId = riskAssessmentId, EntityType = 1, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Walk chronologically: the first Submit fills SubmittedBy, the first Publish fills PublishedBy.
                foreach (var r in rows)
                {
                    // Regex.IsMatch throws on a null input, so null comments become empty strings
                    // and simply fail to match.
                    var c = r.Comments ?? string.Empty;
                    // Example: rows are t1 "Hira Status set to 'Submit'" by A, t2 "hira status has
                    // been updated to 'Published'" by B, then t3 another Submit by C. This yields
                    // Submitted A at t1 and Published B at t2, and the loop stops after t2. If the
                    // matching row's author has no users row, the name stays null, so a later
                    // matching row can still fill it.
                    if (string.IsNullOrEmpty(info.SubmittedByName) && HiraSubmitRegex.IsMatch(c))
                    {
                        info.SubmittedByName = r.CommentedByDisplayName;
                        info.SubmittedOn = r.CreatedOn;
                    }
                    if (string.IsNullOrEmpty(info.PublishedByName) && HiraPublishRegex.IsMatch(c))
                    {
                        info.PublishedByName = r.CommentedByDisplayName;
                        info.PublishedOn = r.CreatedOn;
                    }
                    // Stops early once both names are set. If no row matches, the returned info
                    // keeps its default values.
                    if (!string.IsNullOrEmpty(info.SubmittedByName) && !string.IsNullOrEmpty(info.PublishedByName))
                        break;
                }

                return info;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<AuditLogHistoryDbo>> GetEntityCommentsAsync(int? moduleId, int entityId, string entityType, int organisationId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Newest first and active rows only. The LEFT JOIN keeps comments whose author is
                // missing from users, with null name and picture.
                var result = await _conn.QueryAsync<AuditLogHistoryDbo>(@"
                    SELECT 
                        ec.id AS Id,
                        ec.module_id AS ModuleId,
                        ec.entity_id AS EntityId,
                        ec.entity_type AS EntityType,
                        ec.organisation_id AS OrganisationId,
                        ec.comments AS Comments,
                        ec.created_on AS CreatedOn,
                        ec.created_by AS CreatedBy,
                        ec.status AS Status,
                        u.display_name AS CommentedByName,
                        u.photo AS CreatedByPicture
                    FROM entity_comments AS ec
                    LEFT JOIN users AS u ON ec.created_by = u.id
                    WHERE (@ModuleId IS NULL OR ec.module_id = @ModuleId)
                        AND ec.entity_id = @EntityId 
                        AND ec.entity_type = @EntityType
                        AND ec.organisation_id = @OrganisationId
                        AND ec.status = @Status
                    ORDER BY ec.created_on DESC;", new { ModuleId = moduleId, EntityId = entityId, EntityType = entityType, OrganisationId = organisationId, Status = RecordStatus.Active }).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Fetches attachments for multiple entities in a single query.
        /// </summary>
        /// <param name="entityIds">Collection of entity IDs (incidents or risk assessments).</param>
        /// <param name="entityType">The entity type (e.g., Incident, RiskAssessment).</param>
        /// <returns>Dictionary keyed by EntityId with its list of attachment DTOs.</returns>
        public async Task<Dictionary<int, List<AuditLogHistoryAttachmentDbo>>> GetAttachmentsByEntitiesAsync(
            IEnumerable<int> entityIds,
            EntityType entityType)
        {
            var isOpened = false;
            try
            {
                // Returns before opening a connection when there are no ids, so no query with an
                // empty IN list is sent.
                if (!entityIds.Any())
                {
                    return new Dictionary<int, List<AuditLogHistoryAttachmentDbo>>();
                }

                // Materialised once so that Dapper can expand "IN @entityIds" into one parameter
                // per id.
                var entityIdList = entityIds.ToList();

                isOpened = OpenConnection();
                // No status filter is applied here, so every attachment row of the given type for
                // those ids is returned. entityType is passed as the value itself, not converted
                // with ToString().
                var result = await _conn.QueryAsync<AuditLogHistoryAttachmentDbo>(
                    @"SELECT a.id as Id, 
                                a.entity_type as EntityType, 
                                a.entity_id as EntityId,
                                a.attachment_type as AttachmentTypeName,
                                a.path as Path,
                                a.created as Created,
                                a.created_by as CreatedBy,
                                a.file_name as FileName
                                FROM attachments as a 
                                WHERE a.entity_id IN @entityIds AND a.entity_type = @entityType",
                    new
                    {
                        entityIds = entityIdList,
                        entityType
                    }
                ).ConfigureAwait(false);

                var attachments = result.ToList();

                // Example: rows with EntityId 5, 5, 7 give {5: [two items], 7: [one item]}. A
                // requested id with no attachments gets no key, so callers must check for a
                // missing key rather than expect an empty list.
                return attachments
                    .GroupBy(a => a.EntityId)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stores snapshots of the before and after state, plus the transition data, as JSON text
        /// in audit_log_records.
        /// </summary>
        public async Task<int> InsertAuditLogRecordAsync(AuditLogRecordsDbo auditLog)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Each object is serialized to indented JSON by Newtonsoft. A null property stays
                // null and is written as SQL NULL, not the string "null". No created_on or status
                // value is sent, so those columns are left to whatever the table provides.
                var result = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO audit_log_records 
                    (
                        module_id, entity_id, organisation_id, 
                        old_value, new_value, transition_history_data, created_by, created_by_name
                    ) 
                    VALUES 
                    (
                        @ModuleId, @EntityId, @OrganisationId, 
                        @OldValue, @NewValue, @TransitionHistoryData, @CreatedBy, @CreatedByName
                    );
                    SELECT LAST_INSERT_ID();",
                        new
                        {
                            auditLog.ModuleId,
                            auditLog.EntityId,
                            auditLog.OrganisationId,
                            OldValue = auditLog.OldValue != null ? JsonConvert.SerializeObject(auditLog.OldValue, Formatting.Indented) : null,
                            NewValue = auditLog.NewValue != null ? JsonConvert.SerializeObject(auditLog.NewValue, Formatting.Indented) : null,
                            TransitionHistoryData = auditLog.TransitionHistoryData != null ? JsonConvert.SerializeObject(auditLog.TransitionHistoryData, Formatting.Indented) : null,
                            auditLog.CreatedBy,
                            auditLog.CreatedByName
                        }).ConfigureAwait(false);
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one active row linking the risk assessment to its organisation and returns the
        /// generated id through the same LAST_INSERT_ID() batch.
        /// </summary>
        public async Task<int> InsertIntoRiskAssessmentTransition(int riskAssessmentId, int organisationId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO risk_assessment_transition_history 
                    (
                        risk_assessment_id, org_id , status
                    ) 
                    VALUES 
                    (
                        @RiskAssessmentId, @OrganisationId , @Status
                    );
                    SELECT LAST_INSERT_ID();", new { RiskAssessmentId = riskAssessmentId, OrganisationId = organisationId, Status = RecordStatus.Active }).ConfigureAwait(false);
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // ── Hira Submit / Publish comment parser (used by GetHiraSignatureFallbackInfoAsync) ──
        // Matches: "Hira Status set to 'Submit'"  |  "Hira Status set to 'Submitted'"
        //          "Hira Status has been updated to 'Submit'"  |  same with 'Submitted'
        private static readonly Regex HiraSubmitRegex = new Regex(
            @"Hira\s+Status\s+(?:set\s+to|has\s+been\s+updated\s+to)\s+'(Submit|Submitted)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// This is the Publish counterpart of HiraSubmitRegex. IgnoreCase and \s+ let case and
        /// spacing vary, but the quoted value must be exactly Publish or Published. For example,
        /// 'Publishing' fails because a closing quote must follow. Static initializers run before
        /// the class is first used, so both regexes are ready when
        /// GetHiraSignatureFallbackInfoAsync runs.
        /// </summary>
        private static readonly Regex HiraPublishRegex = new Regex(
            @"Hira\s+Status\s+(?:set\s+to|has\s+been\s+updated\s+to)\s+'(Publish|Published)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}

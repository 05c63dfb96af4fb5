/*
 * Looks up a PSSR status by name, sets a request to that status, and writes a pssr_history row
 * about the change. The two writes open the connection themselves and pass OpenConnection's result
 * to CloseConnection in a finally block, so the close step runs even when the statement throws.
 * The history insert returns the new row's id.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The PSSR status change a task's deletion makes: the status looked up by name, the request
    /// moved to it, and a history row (pssr_history) telling of it.
    /// </summary>
    public partial class PssrRepo : ModuleRepoBase
    {
        public Task<int> GetPssrStatusIdByStatusName(string statusName, int orgId)
        {
            // A status may be specific to the organisation or global, with organisation_id NULL.
            // MySQL sorts NULL last under DESC, so the organisation's own row wins when both
            // exist.
            const string sql = @"SELECT id FROM pssr_organisation_statuses
                                 WHERE name = @Name AND (organisation_id = @OrgId OR organisation_id IS NULL) AND status = 1
                                 ORDER BY organisation_id DESC LIMIT 1";
            // Returns 0 when no active status has that name.
            return Task.FromResult(QueryList<int>(sql, new { Name = statusName, OrgId = orgId }).FirstOrDefault());
        }

        public Task<PssrRequestDBO> GetPssrRequestById(int orgId, int pssrId)
        {
            const string sql = @"SELECT id AS Id, uid AS Uid, organisation_id AS OrganisationId, site_id AS SiteId, status_id AS StatusId,
                                        created_on AS CreatedOn, modified_on AS ModifiedOn
                                 FROM pssr_requests WHERE id = @Id AND organisation_id = @OrgId AND status = 1";
            return Task.FromResult(QueryList<PssrRequestDBO>(sql, new { Id = pssrId, OrgId = orgId }).FirstOrDefault());
        }

        public string GetPssrStatusPastTenseName(int orgId, int statusId)
        {
            // Falls back to the plain name when past_tense_name is NULL. Returns null when the id
            // does not exist.
            const string sql = "SELECT IFNULL(past_tense_name, name) FROM pssr_organisation_statuses WHERE id = @Id";
            return QueryList<string>(sql, new { Id = statusId }).FirstOrDefault();
        }

        public int UpdatePssrRequestStatus(int pssrId, int orgId, int statusId, int modifiedBy)
        {
            // This update does not test the row's status, so it also reaches soft-deleted requests
            // of the organisation.
            const string sql = @"UPDATE pssr_requests SET status_id = @StatusId, modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                                 WHERE id = @Id AND organisation_id = @OrgId";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, new { Id = pssrId, OrgId = orgId, StatusId = statusId, ModifiedBy = modifiedBy });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int InsertPssrHistory(PssrHistoryDBO history)
        {
            // The INSERT and the LAST_INSERT_ID() call run as one batch on the same connection.
            // LAST_INSERT_ID is tracked per connection, so the id read back is the one from this
            // insert.
            const string sql = @"INSERT INTO pssr_history (entity_id, entity_type, comment, created_by, created_on, modified_by, modified_on, status)
                                 VALUES (@EntityId, @EntityType, @Comment, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);
                                 SELECT LAST_INSERT_ID();";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both enums are sent as their int values, and the scalar returned is the new
                // history id.
                return _conn.ExecuteScalar<int>(sql, new
                {
                    history.EntityId, EntityType = (int)history.EntityType, history.Comment, history.CreatedBy, history.CreatedOn,
                    history.ModifiedBy, history.ModifiedOn, Status = (int)history.Status
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

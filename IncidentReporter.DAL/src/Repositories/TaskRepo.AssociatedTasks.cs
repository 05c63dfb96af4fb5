using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The task reads of publishing a record's associated tasks (AuditBLL.PublishAuditAssociatedTask):
    /// the tasks linked to the record (entity_tasks) and the statuses of the tasks created from them.
    /// </summary>
    public partial class TaskRepo
    {
        /// <summary>The active tasks linked to the record of the module.</summary>
        public async Task<List<int>> GetAssociatedTaskIdsByEntityId(int entityId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"SELECT DISTINCT et.task_id FROM entity_tasks et
                    INNER JOIN tasks t ON t.id = et.task_id AND t.status = @Status
                    WHERE et.entity_id = @EntityId AND et.mimeto_module_id = @ModuleId AND et.status = @Status;",
                    new { EntityId = entityId, ModuleId = moduleId, Status = RecordStatus.Active }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>The organisation's tasks with their status names (present and past tense).</summary>
        public List<TaskByIdDTO> GetTaskStatusesByIds(int orgId, List<int> taskIds)
        {
            if (taskIds == null || !taskIds.Any())
                return new List<TaskByIdDTO>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<TaskByIdDTO>(@"SELECT t.id AS Id, ts.name AS TaskStatusName, ts.past_tense_name AS TaskPastTenseName
                    FROM tasks t LEFT JOIN task_statuses ts ON ts.id = t.task_status
                    WHERE t.organisation_id = @OrgId AND t.id IN @TaskIds;", new { OrgId = orgId, TaskIds = taskIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

using Dapper;
using IncidentReporter.DAL.Enums;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Look-ups the notifications of an entity's workflow need: its states by their place in the organisation's
    /// workflow (workflow_configurations / workflow_states / workflow_transitions) and the users holding a role.
    /// </summary>
    public class TaskManagementRepo : BaseRepo
    {
        public TaskManagementRepo(string connectionString) : base(connectionString)
        {
        }

        public TaskManagementRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// The id of the first state of the organisation's active workflow for the entity type ("visitor_management"
        /// names the module "Visitor Management") whose flags match: initial when a start transition (no from-state)
        /// enters it, final when no transition leaves it. 0 when none matches or the rule type is not EntityState.
        /// </summary>
        public async Task<int> GetEntityStateValueByFlagsAsync(int orgId, string entityType, int ruleType, bool isInitial, bool isFinal)
        {
            if (ruleType != (int)EntityRules.EntityRuleType.EntityState) return 0;
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int?>(@"
                    SELECT s.id
                    FROM workflow_states s
                    JOIN workflow_configurations c ON c.id = s.configuration_id AND c.status = 1
                    JOIN mimeto_modules m ON m.id = c.module_id
                    WHERE c.organisation_id = @OrgId AND s.status = 1
                      AND m.name = REPLACE(@EntityType, '_', ' ')
                      AND EXISTS (SELECT 1 FROM workflow_transitions t WHERE t.to_state_id = s.id AND t.from_state_id IS NULL AND t.status = 1) = @IsInitial
                      AND (NOT EXISTS (SELECT 1 FROM workflow_transitions t WHERE t.from_state_id = s.id AND t.status = 1)) = @IsFinal
                    ORDER BY c.id, s.id
                    LIMIT 1;",
                    new { OrgId = orgId, EntityType = entityType, IsInitial = isInitial, IsFinal = isFinal }).ConfigureAwait(false) ?? 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The name of a workflow state by its id; null when there is none.</summary>
        public async Task<string> GetEntityStateNameAsync(int stateId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<string>(
                    "SELECT state_name FROM workflow_states WHERE id = @StateId;", new { StateId = stateId }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>The users holding the access-control role in the organisation.</summary>
        public async Task<List<int>> GetRoleUserIdsAsync(int orgId, int roleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"
                    SELECT DISTINCT user_id FROM user_mimeto_role
                    WHERE org_id = @OrgId AND mimeto_role_id = @RoleId AND user_id IS NOT NULL;",
                    new { OrgId = orgId, RoleId = roleId }).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}

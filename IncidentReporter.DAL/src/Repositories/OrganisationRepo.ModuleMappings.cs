/*
 * Reads and updates organisation-related records through Dapper: owner status, organisation time
 * zones and map centers, user contact details, page flags, module and role lookups, checklist
 * questions and task mappings. Every method uses the shared _conn from BaseRepo. Most of them pass
 * parameters as an anonymous object whose property names match the @ placeholders. Most methods
 * keep the flag returned by OpenConnection and hand it to CloseConnection in a finally block, so
 * the close step runs even when the query throws. The three async module readers instead call
 * CloseConnection only after their query returns normally.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo:BaseRepo
    {
        #region READ

        /// <summary>
        /// Returns true when the owner link for this organisation and user exists but has Inactive
        /// status. It returns false both when the link is active and when no link exists at all, so
        /// callers cannot tell those two cases apart from this result alone.
        /// </summary>
        public bool CheckIfOrgOwnerIsSoftDeleted(int organisationId, int userId)
        {
            // Starts as false so that, if anything throws before OpenConnection runs, the finally
            // block passes false to CloseConnection.
            bool isOpened = false;
            try
            {
                var sql = @"SELECT COUNT(1)
                                FROM organisation_owners
                                WHERE organisation_id = @OrgId
                                AND user_id = @UserId
                                AND status = @Status;";
                var parameters = new
                {
                    OrgId = organisationId,
                    UserId = userId,
                    Status=RecordStatus.Inactive
                };

                isOpened = OpenConnection();
                // COUNT(1) always yields one row, so ExecuteScalar gets a number rather than null,
                // and any count above zero means a soft-deleted link was found.
                return _conn.ExecuteScalar<int>(sql, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion READ

        #region UPDATE

        /// <summary>
        /// Sets every owner row for this organisation and user to Active and stamps the updater
        /// with the current UTC time, whatever status the row had before. When no row matches, the
        /// update changes nothing and no error is raised.
        /// </summary>
        public void ReactivateOrgOwner(int organisationId, int userId, int updatedBy)
        {
            bool isOpened = false;
            try
            {
                var sql = @"UPDATE organisation_owners
                                 SET status = @Status,
                                 updated_by = @UpdatedBy,
                                 updated_on = @UpdatedOn
                                 WHERE organisation_id = @OrgId
                                 AND user_id = @UserId;";

                var parameters = new
                {
                    OrgId = organisationId,
                    UserId = userId,
                    Status = RecordStatus.Active,
                    UpdatedBy = updatedBy,
                    UpdatedOn = DateTime.UtcNow
                };

                isOpened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion UPDATE

        /// <summary>
        /// Maps each requested organisation id to its time zone code.
        /// </summary>
        public Dictionary<int, string> GetTimeZoneByOrgIds(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                // Only organisations that are Active and have a matching timezones row appear,
                // because this is an inner join. Callers must therefore handle ids missing from
                // the returned dictionary.
                var sql = new StringBuilder(@"SELECT t.timezone_code AS TimeZoneCode, o.id AS OrgId
                                                          FROM organisations AS o
                                                          JOIN timezones AS t ON o.timezone_id = t.id
                                                          WHERE o.id IN @OrgIds AND o.status = @Status;");

                var parameters = new
                {
                    OrgIds = orgIds,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Dapper expands the list bound to @OrgIds into the IN clause. The dynamic rows
                // are cast to build the dictionary, with OrgId as the key and TimeZoneCode as the
                // value.
                return _conn.Query(sql.ToString(), parameters, buffered: true).ToDictionary(row => (int)row.OrgId, row => (string)row.TimeZoneCode);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the id, first and last name, email and display name of each requested user.
        /// Users that are not Active, and ids with no users row, are left out of the result.
        /// </summary>
        public List<UserEmailInfoDBO> GetUserEmailInfoWithOrgAndPassword(List<int> userIds)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                               SELECT 
                               u.id AS UserId,
                               u.first_name AS FirstName,
                               u.last_name AS LastName,
                               u.email AS Email,
                               u.display_name AS DisplayName
                               FROM users u
                               WHERE u.id IN @userIds
                               AND u.status = @Status;";

                isOpened = OpenConnection();

                var parameters = new
                {
                    UserIds = userIds,
                    Status= (int)RecordStatus.Active
                };
               
                // Results are buffered into a list before the finally block runs CloseConnection.
                return _conn.Query<UserEmailInfoDBO>(sql, parameters, buffered: true).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Replaces the whole page_flags string for the organisation in a single write. If the
        /// organisation has no organisation_preferences row, zero rows are updated and nothing
        /// signals that.
        /// </summary>
        public async Task UpdatePageFlags(int orgId, string updatedPageFlags)
        {
            bool isOpened = false;
            try
            {
                var sql = "UPDATE organisation_preferences SET page_flags = @PageFlags WHERE org_id = @OrgId";
                var parameters = new
                {
                    OrgId = orgId,
                    PageFlags = updatedPageFlags
                };
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Lists asset maintenance modules whose aam.status is Active, taking the display name from
        /// aam.module_name. The inner join drops any row whose module id has no match in
        /// mimeto_modules.
        /// </summary>
        public async Task<IEnumerable<AssetMaintenanceModuleDto>> GetAssetMaintenanceMimetoModulesAsync(int organisationId)
        {
            var parameters = new
            {
                OrganisationId = organisationId,
                Status = RecordStatus.Active
            };

            bool opened = OpenConnection();

            var result = await _conn.QueryAsync<AssetMaintenanceModuleDto>(@"
                      SELECT 
                        aam.mimeto_module_id AS MimetoModuleId,
                        aam.module_name AS Name
                      FROM asset_maintenance_mimeto_modules aam
                      INNER JOIN mimeto_modules m 
                        ON m.id = aam.mimeto_module_id
                        AND aam.status = @Status", parameters);

            // Dapper's QueryAsync buffers by default, so the rows are already read into memory
            // when the connection is closed here.
            CloseConnection(opened);
            return result;
        }
        /// <summary>
        /// Unlike the asset maintenance reader, this takes the module name from mimeto_modules
        /// itself, and it applies the Active filter in WHERE instead of in the join condition.
        /// </summary>
        public async Task<IEnumerable<KpiModuleDto>> GetKpiMimetoModulesAsync()
        {
            var parameters = new
            {
                Status = RecordStatus.Active
            };

            bool opened = OpenConnection();

            var result = await _conn.QueryAsync<KpiModuleDto>(@"
                      SELECT
                        kcm.mimeto_module_id AS MimetoModuleId,
                        m.name AS Name
                      FROM kpi_mimeto_modules kcm
                      INNER JOIN mimeto_modules m 
                        ON m.id = kcm.mimeto_module_id
                      WHERE kcm.status = @Status", parameters);

            CloseConnection(opened);
            return result;
        }

        /// <summary>
        /// Resolves module names to ids, with no status filter applied. A name that is not found is
        /// simply absent from the result. If two rows share the same name, ToDictionary throws an
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, int> GetAppModuleIdsByName(List<string> modules)
        {
            bool opened = false;
            try
            {
                var sql = @"SELECT name, id 
                                FROM mimeto_modules 
                                WHERE name IN @Modules;";

                var parameters = new
                {
                    Modules = modules
                };
                opened = OpenConnection();
                // The dynamic rows expose the SQL column names as written, name and id, which is
                // why the lower-case property access matches.
                return _conn.Query(sql, parameters)
                    .ToDictionary(row => (string)row.name, row => (int)row.id);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Returns the ids of the roles linked to the organisation through
        /// organisation_mimeto_role.
        /// </summary>
        public List<int> GetAllRolesForOrganisation (int orgId)
        {
            bool opened = false;
            try
            {
                // Only roles that are still active in mimeto_roles are returned, even when the
                // organisation link remains.
                var sql = @"SELECT
                                    oa.mimeto_role_id
                                FROM organisation_mimeto_role AS oa
                                JOIN mimeto_roles AS a ON a.id = oa.mimeto_role_id AND a.status = @Status
                                WHERE oa.organisation_id = @OrgId;";
                opened = OpenConnection();
                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };
                return _conn.Query<int>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Same shape as the asset maintenance reader, but it reads from
        /// usage_maintenance_mimeto_modules, again filtering on the lookup row's status inside the
        /// join.
        /// </summary>
        public async Task<IEnumerable<AssetUsageMaintenanceModuleDto>> GetAssetUsageMaintenanceMimetoModulesAsync(int organisationId)
        {
            var parameters = new
            {
                OrganisationId = organisationId,
                Status = RecordStatus.Active
            };

            bool opened = OpenConnection();

            var result = await _conn.QueryAsync<AssetUsageMaintenanceModuleDto>(@"
                      SELECT 
                        umam.mimeto_module_id AS MimetoModuleId,
                        umam.module_name AS Name
                      FROM usage_maintenance_mimeto_modules umam
                      INNER JOIN mimeto_modules m 
                        ON m.id = umam.mimeto_module_id
                        AND umam.status = @Status", parameters);

            CloseConnection(opened);
            return result;
        }

        /// <summary>
        /// Returns the roles listed as QR-code defaults for the organisation. No status filter is
        /// applied here, unlike GetAllRolesForOrganisation, so inactive roles are included.
        /// </summary>
        public async Task<List<MimetoRoleDropDownDTO>> GetOrganisationMimetoRoles (int orgId)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                                SELECT
	                                a.id AS MimetoRoleId,
                                    a.name AS MimetoRoleName
                                FROM mimeto_roles AS a
                                JOIN pwa_qrcode_default_roles AS qa ON qa.mimeto_role_id = a.id
                                WHERE qa.organisation_id = @OrgId;";

                isOpened = OpenConnection();
                var parameter = new{OrgId=orgId};
                return (await _conn.QueryAsync<MimetoRoleDropDownDTO>(sql, parameter)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one portal-to-app module link unless that exact pair already exists, so calling
        /// it twice with the same ids adds only one row.
        /// </summary>
        public void InsertRelatedAppModulesForModules(PortalAppModulesDBO portalAppModules)
        {
            bool isOpened = false;
            try
            {
                // These assignments change the caller's object: afterwards its modified fields
                // equal its created fields and its Status is Active.
                portalAppModules.ModifiedBy = portalAppModules.CreatedBy;
                portalAppModules.ModifiedOn = portalAppModules.CreatedOn;
                portalAppModules.Status = RecordStatus.Active;
                var sql = @"
                    INSERT INTO mimeto_app_modules_lookup
                        (mimeto_portal_module_id, mimeto_app_module_id,
                         created_on, created_by, modified_on, modified_by, status)
                    SELECT
                        @MimetoPortalModuleId, @MimetoAppModuleId,
                        @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status
                    WHERE NOT EXISTS (
                        SELECT 1
                        FROM mimeto_app_modules_lookup
                        WHERE mimeto_portal_module_id = @MimetoPortalModuleId
                          AND mimeto_app_module_id = @MimetoAppModuleId
                    );";

                isOpened = OpenConnection();
                // Dapper binds each @ placeholder from the same-named property of the passed
                // object, so those properties must be set before this call.
                _conn.ExecuteScalar(sql, portalAppModules);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Groups the app module ids under each requested portal module id. Portal ids that have no
        /// lookup rows do not appear as keys.
        /// </summary>
        public Dictionary<int, List<int>> FetchAppModuleIdsFromModuleIds(List<int> moduleIds)
        {
            bool isOpened = false;
            try
            {
                var sql = @"SELECT
                                   mimeto_portal_module_id AS MimetoPortalModuleId,
                                   mimeto_app_module_id AS MimetoAppModuleId
                                FROM mimeto_app_modules_lookup
                                WHERE mimeto_portal_module_id IN @ModuleIds;";

                var parameters = new
                {
                    ModuleIds = moduleIds
                };

                // For example, rows (1,10), (1,11) and (2,20) become {1: [10, 11], 2: [20]}. The
                // lookup's status column is not filtered here.
                return _conn.Query<PortalAppModulesDBO>(sql, parameters)
                    .ToList()
                    .GroupBy(row => row.MimetoPortalModuleId)
                    .ToDictionary(group => group.Key, group => group.Select(row => row.MimetoAppModuleId).ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        
        }
        /// <summary>
        /// Finds active, visible organisations whose center is NULL or empty text, returning only
        /// their id and address. The center column is the one UpdateOrganisationCenterText writes.
        /// </summary>
        public  List<OrganisationDBO> GetAllActiveOrganisationsWithoutAdress()
        {
            bool isOpened = false;
            try
            {
                var sql = @"SELECT
                                 id AS ID,
                                 address AS Address
                                 FROM organisations
                                 WHERE status = @Status 
                                 AND visibility = @Visible 
                                 AND (center IS NULL OR center = '')";
                var parameters = new
                {
                    Status = RecordStatus.Active,
                    Visible = true,
                };
                isOpened = OpenConnection();
                return _conn.Query<OrganisationDBO>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public void UpdateOrganisationCenterText(int organisationId, string centerText)
        {
            bool isOpened = false;
            try
            {
                // ST_GeomFromText parses well-known text, such as POINT(10 20), into a geometry
                // value, and MySQL rejects text it cannot parse.
                var sql = @"UPDATE organisations
                                SET center = ST_GeomFromText(@CenterText)
                                WHERE id = @OrganisationId";
                var parameters = new
                {
                    CenterText = centerText,
                    OrganisationId = organisationId
                };

                isOpened = OpenConnection();
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Renames the checklist question "Describe the ticket" to "Description" on every checklist
        /// and returns how many rows changed. For example, a first run over three matching
        /// checklists returns 3, and a second run returns 0 because no rows still hold the old
        /// text.
        /// </summary>
        public int UpdateDefaultQuestionToDescription()
        {
            bool isOpened = false;
            try
            {
                var sql = @"UPDATE checklists
                                    SET question = @TicketDefaultNewQuestion
                                WHERE question = @TicketPreviousDefaultQuestion;";

                isOpened = OpenConnection();
                var parameters = new
                {
                    TicketDefaultNewQuestion = "Description",
                    TicketPreviousDefaultQuestion = "Describe the ticket"
                };

                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads every row of ticket_tasks into memory with no filter, so the size of the result
        /// grows with the whole table.
        /// </summary>
        public List<TicketTaskDBO> GetAllTicketTaskMappings()
        {
            bool isOpened = false;

            try
            {
                var sql = @"
            SELECT 
                ticket_id AS TicketId, 
                task_id AS TaskId, 
                ticket_uid AS TicketUid, 
                assigned_by AS AssignedBy
            FROM ticket_tasks";

                isOpened = OpenConnection();
                return _conn.Query<TicketTaskDBO>(sql).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one entity_tasks row from the properties of entityTask and runs it under the
        /// given transaction. It returns the row count Dapper reports, which is 1 when the insert
        /// succeeds.
        /// </summary>
        public int InsertEntityTaskMapping(EntityTaskDBO entityTask, MySqlTransaction transaction)
        {
            bool isOpened = false;

            try
            {
                var sql = @"
            INSERT INTO entity_tasks 
                (task_id, mimeto_module_id, entity_id, entity_uid, status, assigned_by)
            VALUES 
                (@TaskId, @MimetoModuleId, @EntityId, @EntityUid, @Status, @AssignedBy)";

                isOpened = OpenConnection();
                return _conn.Execute(sql, entityTask, transaction: transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

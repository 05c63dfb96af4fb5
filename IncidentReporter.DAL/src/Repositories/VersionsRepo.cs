/*
 * Keeps per-organisation module version numbers, lists the API routes for each module, and records
 * the app version and last-open time for each user. The synchronous methods run straight on the
 * inherited connection and rethrow failures wrapped in an Exception with a short message, whereas
 * the user-history and module-version list methods open and close the connection around their
 * query. Versions start at 0.1 on insert and rise by 0.1 for each update, and every timestamp
 * written is UTC.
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
    public class VersionsRepo : BaseRepo
    {
        public VersionsRepo(MySqlConnection conn) : base(conn) { }

        public VersionsRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// A null result means no row matches the organisation, module and type.
        /// </summary>
        public decimal? GetVersionByModuleId(int orgId, int moduleId, string type)
        {
            try
            {
                string selectQuery = @"SELECT version FROM module_versions 
                         WHERE module_id = @ModuleId AND organisation_id = @OrgId AND type = @Type";

                return _conn.ExecuteScalar<decimal?>(selectQuery, new
                {
                    ModuleId = moduleId,
                    OrgId = orgId,
                    Type = type
                });
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching module version.", ex);
            }
        }

        public void UpdateModuleVersion(int orgId, int moduleId, string type)
        {
            try
            {
                // Adds 0.1 in SQL, so 1.3 becomes 1.4 without reading the value first; when no row
                // matches, nothing changes and no error is raised.
                string updateQuery = @"
                UPDATE module_versions 
                SET version = version + 0.1, last_updated_on = @LastUpdatedOn 
                WHERE module_id = @ModuleId AND organisation_id = @OrgId AND type = @Type";

                _conn.Execute(updateQuery, new { ModuleId = moduleId, LastUpdatedOn = DateTime.UtcNow, OrgId = orgId, Type = type });
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating module version.", ex);
            }
        }

        public void InsertModuleVersion(int orgId, int moduleId, string type)
        {
            try
            {
                // New rows always start at version 0.1, and nothing here checks for an existing
                // row with the same keys.
                string insertQuery = @"
                INSERT INTO module_versions (module_id, organisation_id, version, last_updated_on, type) 
                VALUES (@ModuleId, @OrgId, 0.1, @LastUpdatedOn, @Type)";

                _conn.Execute(insertQuery, new { ModuleId = moduleId, OrgId = orgId, LastUpdatedOn = DateTime.UtcNow, Type = type });
            }
            catch (Exception ex)
            {
                throw new Exception("Error inserting module version.", ex);
            }
        }

        public int? GetModuleIdByName(string moduleName)
        {
            try
            {
                string query = "SELECT id FROM organisation_modules WHERE modules = @ModuleName";
                // Returns the id of the first matching row, or null when the name is unknown.
                return _conn.Query<int?>(query, new { ModuleName = moduleName }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching module ID.", ex);
            }
        }

        public async Task<List<ApiRoutesDTO>> GetAllModuleVersions(int userId)
        {
            bool isOpened = false;
            try
            {
                // The GROUP BY lists every selected column, so a module version that a user
                // reaches through more than one user_organisation row appears once; versions are
                // cast to two decimal places.
                var query = @"
                SELECT
                mv.organisation_id AS OrganisationId,
                mv.module_id AS ModuleId,
                CAST(mv.version AS DECIMAL(10, 2)) AS Version,
                mv.type AS Type
                FROM module_versions mv
                INNER JOIN user_organisation uo ON mv.organisation_id = uo.organisation_id
                WHERE uo.user_id = @UserId
                GROUP BY mv.organisation_id, mv.module_id, mv.version, mv.type
                ORDER BY mv.organisation_id, mv.module_id;";

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<ApiRoutesDTO>(query, new { UserId = userId });
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        public async Task<List<ModuleAPIDBO>> GetAllModuleApis()
        {
            try
            {
                var query = @"
                SELECT 
                ar.module_id AS ModuleId,
                ar.api AS Api,
                ar.type AS Type
                FROM api_routes ar
                ORDER BY ar.module_id;";

                var rawData = await _conn.QueryAsync<ApiRouteDTO>(query);
                // Groups the rows by module and drops repeated (Api, Type) pairs, keeping the
                // first; for example rows (3,"/a","GET"), (3,"/a","GET"), (3,"/b","POST") give
                // module 3 with two APIs, and modules keep the ORDER BY order.
                var structured = rawData
                    .GroupBy(module => module.ModuleId)
                    .Select(moduleGroup => new ModuleAPIDBO
                    {
                        ModuleId = moduleGroup.Key,
                        APIs = moduleGroup
                                .Select(m => new ApiRouteDetailDTO
                                {
                                    Api = m.Api,
                                    Type = m.Type,
                                })
                                .GroupBy(x => new { x.Api, x.Type })
                                .Select(g => g.First())
                                .ToList(),
                    })
                    .ToList();

                return structured;
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching module APIs.", ex);
            }
        }

        public async Task<UsersHistoryDTO> GetUserHistoryAsync(int userId)
        {
            bool isOpened = false;
            try
            {
                var query = @"
                SELECT 
                user_id AS UserId, 
                app_version AS AppVersion, 
                last_opened_app AS LastOpenedApp 
                FROM user_history 
                WHERE user_id = @UserId";
                isOpened = OpenConnection();
                // Returns null when the user has no history row yet.
                return await _conn.QueryFirstOrDefaultAsync<UsersHistoryDTO>(query, new { UserId = userId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds a row without checking for an existing one, while UpdateAppVersionAsync changes
        /// nothing when no row exists, so the caller must pick the method that fits, for example
        /// after GetUserHistoryAsync.
        /// </summary>
        public async Task InsertUserHistoryAsync(int userId, string appVersion)
        {
            bool isOpened = false;
            try
            {

                // Insert query
                var insertQuery = @"
                INSERT INTO user_history (user_id, app_version, last_opened_app) 
                VALUES (@UserId, @AppVersion, @LastOpenedApp)";
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(insertQuery, new { UserId = userId, AppVersion = appVersion, LastOpenedApp = DateTime.UtcNow });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task UpdateAppVersionAsync(int userId, string appVersion)
        {
            bool isOpened = false;
            try
            {
                var updateQuery = @"
                UPDATE user_history 
                SET app_version = @AppVersion, 
                last_opened_app = @LastOpenedApp
                WHERE user_id = @UserId";
                isOpened = OpenConnection();
                // Both the app version and the last-opened time are replaced, with the time set to
                // the current UTC moment.
                await _conn.ExecuteAsync(updateQuery, new { UserId = userId, AppVersion = appVersion, LastOpenedApp = DateTime.UtcNow });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


    }
}

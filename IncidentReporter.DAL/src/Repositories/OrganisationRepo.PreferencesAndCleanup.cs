/*
 * Reads and cleans up organisation-level data with Dapper: preferences, settings, sender
 * addresses, module mappings and user roles, plus removal of duplicate dashboards and of grid
 * filter preferences whose module id is zero. Every method sets a local flag from OpenConnection,
 * runs its SQL on the shared _conn, and passes that flag to CloseConnection in a finally block, so
 * the connection is released even when the query throws. The three dashboard methods also take an
 * optional IDbTransaction; when one is given they skip both opening and closing and leave the
 * connection to the caller. Several methods chain through id lists: duplicate user and
 * organisation pairs lead to dashboard record ids, which lead to a delete.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo: BaseRepo
    {
        public async Task<List<int>> GetOrgIdsWithSummaryEmailsEnabled()
        {
            // Starting at false means that if anything throws before OpenConnection returns,
            // CloseConnection in the finally block still receives false. The other methods use the
            // same pattern.
            var isOpened = false;
            try
            {
                // The LEFT JOIN acts as an inner join here. A preference row with no organisation
                // has a NULL org.status, which fails the equality test, so only rows of active
                // organisations return. enable_summary_email is compared with the same Active
                // value, so an enabled flag must hold that value.
                var query = @"
                                SELECT orgpre.org_id
                                FROM organisation_preferences orgpre
                                LEFT JOIN organisations org on org.id = orgpre.org_id
                                WHERE org.status = @Status AND orgpre.enable_summary_email = @Status";

                isOpened = OpenConnection();
                // ToList buffers every id before the finally block closes the connection.
                var orgIds = (await _conn.QueryAsync<int>(query, new { Status = RecordStatus.Active })).ToList();

                return orgIds;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        public async Task<List<IncidentLocationDBO>> GetSiteIdsAndNamesByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                // GROUP BY l.id folds a location that has several matching sites into one row. For
                // example, a location with three active sites yields one entry. The inner join
                // drops locations that have no site row. organisation_id, status and is_active are
                // unqualified, so each must resolve to exactly one joined table. Both status and
                // is_active are matched against the Active value.
                var query = @"SELECT 
                                l.id AS Id,
                                l.location_name AS LocationName
                                From incident_locations l
								JOIN incident_sites AS s ON l.id = s.incident_location_id
                                WHERE organisation_id = @orgId 
                                AND status = @Status AND is_active = @Status
                                GROUP BY l.id";
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<IncidentLocationDBO>(query, new { orgId = orgId,  Status = RecordStatus.Active})).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        public async Task<List<OrganisationPreferences>> GetOrganisationPreferencesForAllActiveOrgs(List<int> orgIds)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT 
                                    id AS Id, 
                                    preferences AS Preferences, 
                                    org_id AS OrgId,
                                    page_flags AS PageFlags
                                 FROM organisation_preferences 
                                 WHERE org_id IN @OrgIds";

                var queryParams = new
                {
                    OrgIds = orgIds
                };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<OrganisationPreferences>(query, queryParams)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }
        
        /// <summary>
        /// Only the preferences column changes; page_flags and org_id on each item are ignored.
        /// </summary>
        public async Task UpdateOrganisationPreferencesAsync(List<OrganisationPreferences> preferences)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var statement = @"UPDATE organisation_preferences 
                         SET preferences = @Preferences
                         WHERE id = @Id";
                // Because the parameter is a list, Dapper runs the UPDATE once per element and
                // binds that item's Preferences and Id. An Id with no matching row updates nothing
                // and raises no error.
                await _conn.ExecuteAsync(statement, preferences);

            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// This method is synchronous. With no preference row for the organisation it returns the
        /// default value. The query has no ORDER BY, so if several rows match, which one comes
        /// first is not fixed.
        /// </summary>
        public OrganisationPreferences GetOrganisationPreferencesByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT 
                                    id AS Id, 
                                    preferences AS Preferences, 
                                    org_id AS OrgId,
                                    page_flags AS PageFlags
                                 FROM organisation_preferences 
                                 WHERE org_id = @orgId";

                var queryParams = new
                {
                    orgId = orgId
                };

                isOpened = OpenConnection();
                return (_conn.Query<OrganisationPreferences>(query, queryParams, buffered: true)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }


        public List<AppModulePosition> GetAppModulePositions()
        {
            var isOpened = true;
            try
            {
                // Takes the app module name from mimeto_modules and the position from
                // organisation_modules, which is reached through the portal module id. Only lookup
                // rows with Active status are returned. The inner joins drop lookup rows that lack
                // either match.
                var query = @"
                                SELECT a.mimeto_app_module_id AS AppModuleId, p.position AS Position, am.name AS AppModuleName
                                FROM mimeto_app_modules_lookup AS a
                                JOIN mimeto_modules AS am ON am.id = a.mimeto_app_module_id
                                JOIN organisation_modules AS p ON a.mimeto_portal_module_id = p.id
                                WHERE a.status = @Status";

                var queryParams = new
                {
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (_conn.Query<AppModulePosition>(query, queryParams, buffered: true)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Builds a map from organisation id to sender address and sender name, parsed from the
        /// JSON in organisation_settings.additional_settings.
        /// </summary>
        public async Task<Dictionary<int, OrganisationFromConfig>> GetFromAddressForActiveOrganisations()
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Active status is written here as the literal 1 rather than bound from
                // RecordStatus.Active. As in the summary email query, the WHERE on org.status
                // turns the LEFT JOIN into an inner join.
                const string sql = @"
                                SELECT 
                                    orgset.organisation_id AS OrganisationId,
                                    orgset.additional_settings AS AdditionalSettings
                                FROM organisation_settings orgset
                                LEFT JOIN organisations org 
                                    ON org.id = orgset.organisation_id
                                WHERE org.status = 1;
                            ";

                // No parameters are passed, because the status value is inline in the SQL.
                var rows = await _conn.QueryAsync<OrganisationSettingsDBO>(sql);

                var result = new Dictionary<int, OrganisationFromConfig>();

                foreach (var row in rows)
                {
                    // The per-row try/catch means a row whose JSON fails to parse is skipped while
                    // the remaining rows are still processed. The same catch also swallows any
                    // other error raised inside this block for that row.
                    try
                    {
                        if (string.IsNullOrWhiteSpace(row.AdditionalSettings))
                        {
                            continue;
                        }

                        // The JSON text null deserializes to a null settings object, which the
                        // next check handles by leaving both values null.
                        var settings = JsonConvert.DeserializeObject<AdditionalSettings>(row.AdditionalSettings);

                        string fromEmail = null;
                        string fromName = null;

                        if (settings != null)
                        {
                            fromEmail = settings.EmailFrom;
                            fromName = settings.EmailFromName;
                        }

                        // An entry is added only when EmailFrom is non-empty, and FromName may
                        // stay null. For example, a row with EmailFrom set and EmailFromName
                        // missing gives an entry with a null FromName. A row with only
                        // EmailFromName gives no entry. The indexer overwrites an earlier entry,
                        // so a second settings row for the same organisation replaces the first
                        // instead of throwing as Add would.
                        if (!string.IsNullOrEmpty(fromEmail))
                        {
                            result[row.OrganisationId] = new OrganisationFromConfig
                            {
                                FromEmail = fromEmail,
                                FromName = fromName
                            };
                        }
                    }
                    catch
                    {
                    }
                }
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns each user and organisation pair with more than one dashboard row. For example,
        /// user 9 with three dashboards in organisation 2 yields one entry with RecordCount 3.
        /// </summary>
        public List<UserDashboardDuplicateDTO> GetDuplicateUserDashboards(IDbTransaction transaction = null)
        {
            var isOpened = false;
            try
            {
                const string query = @"
                                SELECT user_id AS UserId, organisation_id AS OrganisationId, COUNT(*) AS RecordCount
                                FROM user_dashboards
                                GROUP BY user_id, organisation_id
                                HAVING COUNT(*) > 1;";

                // With a transaction, this method neither opens nor closes the connection, and the
                // query runs inside that transaction. Otherwise isOpened stays false in the
                // finally block only if OpenConnection was never reached.
                if (transaction == null)
                {
                    isOpened = OpenConnection();
                }

                // The second argument is null because the query has no parameters. The transaction
                // is passed positionally as the third argument.
                var result = _conn.Query<UserDashboardDuplicateDTO>(query, null, transaction).ToList();

                return result;
            }
            finally
            {
                if (transaction == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public List<int> GetDuplicateDashboardRecordIds(int userId, int organisationId, IDbTransaction transaction = null)
        {
            var isOpened = false;
            try
            {
                // Sorting by modified_on descending puts the most recently modified dashboard
                // first. A caller can then keep element 0 and pass the rest to
                // DeleteDuplicateDashboards. Rows with equal modified_on have no defined order
                // between them.
                const string query = @"
                                SELECT id
                                FROM user_dashboards
                                WHERE user_id = @UserId AND organisation_id = @OrganisationId
                                ORDER BY modified_on DESC;";

                if (transaction == null)
                {
                    isOpened = OpenConnection();
                }

                return _conn.Query<int>(query, new { UserId = userId, OrganisationId = organisationId }, transaction).ToList();
            }
            finally
            {
                if (transaction == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the number of rows Execute reports as deleted. When a transaction is passed, the
        /// delete takes effect only if the caller commits it.
        /// </summary>
        public int DeleteDuplicateDashboards(List<int> recordIdsToDelete, IDbTransaction transaction = null)
        {
            var isOpened = false;
            try
            {
                const string query = @"DELETE FROM user_dashboards WHERE id IN @Ids;";
                if (transaction == null)
                {
                    isOpened = OpenConnection();
                }
                return _conn.Execute(query, new { Ids = recordIdsToDelete }, transaction);
            }
            finally
            {
                if (transaction == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Collects user grid filter preference ids whose mimeto_module_id is 0. They are meant to
        /// feed DeleteUserGridPreferenceByPreferenceIds.
        /// </summary>
        public List<int> FetchAllUserPreferenceWhereModuleIdIsZero()
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT id 
                                FROM user_grid_filter_preferences_lookup
                                WHERE mimeto_module_id = 0;";

                isOpened = OpenConnection();
                return _conn.Query<int>(query, null, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper expands the id list into the IN clause. The return value is the deleted row
        /// count.
        /// </summary>
        public int DeleteUserGridPreferenceByPreferenceIds(List<int> userGridPreferenceIds)
        {
            var isOpened = false;
            try
            {
                const string query = @"DELETE FROM user_grid_filter_preferences_lookup WHERE id IN @UserGridPreferenceIds;";
                var queryParams = new
                {
                    UserGridPreferenceIds = userGridPreferenceIds

                };

                isOpened = OpenConnection();
                return _conn.Execute(query, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same as the user version, but for organisation grid filter preferences. Its ids can go
        /// to FetchAllUserPreferenceByOrgGridPreferenceIds and
        /// DeleteOrgGridPreferencesByPreferenceId.
        /// </summary>
        public List<int> FetchAllOrgPreferenceWhereModuleIdIsZero()
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT id 
                                FROM organisation_grid_filter_preferences_lookup
                                WHERE mimeto_module_id = 0;";

                isOpened = OpenConnection();
                return _conn.Query<int>(query, null, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds user preference rows whose organisation_grid_filter_preferences_lookup_id is one
        /// of the given organisation preference ids. This lets the user rows that depend on
        /// organisation rows be found, for example from FetchAllOrgPreferenceWhereModuleIdIsZero.
        /// </summary>
        public List<int> FetchAllUserPreferenceByOrgGridPreferenceIds(List<int> userGridFilterPreference)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT id 
                        FROM user_grid_filter_preferences_lookup
                        WHERE organisation_grid_filter_preferences_lookup_id IN @UserGridFilterPreference;";
                var queryParams = new
                {
                    UserGridFilterPreference = userGridFilterPreference

                };
                isOpened = OpenConnection();
                return _conn.Query<int>(query, queryParams, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes organisation grid filter preferences by id and returns the count. Any user
        /// preference rows that point at them are not touched here.
        /// </summary>
        public int DeleteOrgGridPreferencesByPreferenceId(List<int> orgGridPreferenceIds)
        {
            var isOpened = false;
            try
            {
                const string query = @"DELETE FROM organisation_grid_filter_preferences_lookup WHERE id IN @OrgGridPreferenceIds;";

                var queryParams = new
                {
                    OrgGridPreferenceIds = orgGridPreferenceIds

                };
                isOpened = OpenConnection();
                return _conn.Execute(query, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public string GetAdditionalSettingsByOrgId(int orgId)
        {
            var isOpened = false;
           
            try
            {
                var queryParams = new
                {
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                // The SQL comes from the class member AdditionalSettingQuery, bound with OrgId.
                // Query<string> maps the first column of each row. FirstOrDefault gives null when
                // no row exists, because null is the default for string.
                return _conn.Query<string>(AdditionalSettingQuery, queryParams, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns a dictionary keyed by app module id, where each value is a portal module id from
        /// mimeto_app_modules_lookup. No status filter is applied.
        /// </summary>
        public Dictionary<int, int> FetchMappedAppAndPortalModuleIds()
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT
                                       mimeto_portal_module_id AS MimetoPortalModuleId,
                                       mimeto_app_module_id AS MimetoAppModuleId
                                    FROM mimeto_app_modules_lookup;";

                isOpened = OpenConnection();
                var result = _conn.Query<PortalAppModulesDBO>(query, buffered: true).ToList();

                // Grouping first keeps ToDictionary from throwing on a repeated app module id, and
                // the first portal id in each group wins. For example, rows (portal 5, app 2) and
                // (portal 7, app 2) give {2: 5} only if row 5 arrives first. There is no ORDER BY,
                // so the database's row order decides.
                return result
                    .GroupBy(row => row.MimetoAppModuleId)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(row => row.MimetoPortalModuleId).FirstOrDefault()
                    );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Uses the same columns and filter as GetOrganisationPreferencesForAllActiveOrgs, and
        /// likewise does no status check.
        /// </summary>
        public async Task<List<OrganisationPreferences>> GetOrganisationPreferencesByOrgIds(List<int> orgIds)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT 
                           id          AS Id,
                           preferences AS Preferences,
                           org_id      AS OrgId,
                           page_flags  AS PageFlags
                    FROM   organisation_preferences
                    WHERE  org_id IN @orgids ";

                var statementParams = new
                {
                    orgids = orgIds
                };
                isOpened = OpenConnection();
                // ConfigureAwait(false) lets the continuation, including the finally block that
                // closes the connection, run without returning to the captured synchronization
                // context.
                return (await _conn.QueryAsync<OrganisationPreferences>(query, statementParams).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<OrganisationSettings>> GetOrganisationSettingsByOrgIds(List<int> orgIds)
        {
            var isOpened = false;
            try
            {
                // The inner join supplies OrganisationName and drops settings rows whose
                // organisation no longer exists. additional_settings is returned as raw JSON in
                // AdditionalSettingsJson and is not parsed here. No organisation status filter is
                // applied.
                const string query = @"SELECT os.id                  AS Id,
                           os.organisation_id     AS OrganisationId,
                           o.organisation_name    AS OrganisationName,
                           os.audio_size          AS AudioSize,
                           os.video_size          AS VideoSize,
                           os.audio_duration      AS AudioDuration,
                           os.video_duration      AS VideoDuration,
                           os.image_size          AS ImageSize,
                           os.file_size           AS FileSize,
                           os.additional_settings AS AdditionalSettingsJson,
                           os.created             AS CreatedOn,
                           os.modified            AS ModifiedOn
                    FROM   organisation_settings os
                           JOIN organisations o
                             ON o.id = os.organisation_id
                    WHERE  os.organisation_id IN @orgids;";

                var statementParams = new
                {
                    orgids = orgIds
                };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<OrganisationSettings>(query, statementParams).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one entry per matching user_mimeto_role row. A user holding two roles in one
        /// organisation therefore yields two entries for that organisation, and organisations where
        /// the user has no role yield none.
        /// </summary>
        public List<UserOrgRoleMap> GetUserOrgRoleMappings(List<int> orgIds, int userId)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT 
                           org_id      AS OrganisationId,
                           mimeto_role_id AS RoleId
                    FROM   user_mimeto_role
                    WHERE  org_id IN @orgids
                           AND user_id = @userid ";
                var statementParams = new
                {
                    Orgids = orgIds,
                    Userid = userId
                    
                };
                isOpened = OpenConnection();
                return _conn.Query<UserOrgRoleMap>(query, statementParams, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes divisions and the data hung off them in MySQL: site links through
 * site_module_association under the "Tickets" module, asset type links, checklists and their
 * answers, staff and role rows, escalation rules, attachments and history notes. Every public
 * method builds its own SQL, calls OpenConnection on the inherited _conn, runs the statement
 * through Dapper or a reused MySqlCommand, and passes the flag from OpenConnection to
 * CloseConnection in a finally block. The same division id is passed under the names divisionId,
 * incidentTypeId and categoryId, and is stored as module_type_id in site associations. No call
 * order is enforced between methods, and no method opens a transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Holds no fields of its own. All state is the connection inherited from BaseRepo, so two
    /// methods on one instance share that connection but no data. Each method puts CloseConnection
    /// in a finally block, so it runs whether the statement succeeds or throws. Statements in a
    /// multi-step method are not grouped into a transaction, so a failure partway through leaves
    /// the earlier writes in place.
    /// </summary>
    public class DivisionsRepo : BaseRepo
    {
        /// <summary>
        /// Passes an existing MySqlConnection straight to BaseRepo and adds no setup of its own.
        /// The methods below reach the connection only through _conn and the OpenConnection and
        /// CloseConnection helpers.
        /// </summary>
        public DivisionsRepo(MySqlConnection conn)
           : base(conn)
        {

        }

        /// <summary>
        /// Lets BaseRepo build its connection from a connection string instead of taking a ready
        /// connection object. The class behaves the same either way once constructed.
        /// </summary>
        public DivisionsRepo(string connectionString)
         : base(connectionString)
        {
        }

        /// <summary>
        /// Fetch all divisions data for an organisation Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<DivisionDBO> GetAllDivisionsData(int orgId, List<int> divisionIds = null, List<int> siteIds = null)
        {
            // The flag starts false and changes only when OpenConnection returns. If building the
            // SQL or parameters throws, CloseConnection in finally therefore receives false.
            bool _isOpened = false;
            try
            {
                // Divisions are included only if they have an active site_module_association row
                // for the "Tickets" module. A division with no such row never appears.
                StringBuilder query = new StringBuilder(@"
                    SELECT d.id as Id, 
                        d.division_name as DivisionName, 
                        d.preferred_emails as PreferredEmails,
                        d.created_at as CreatedOn,
                        d.modified_at as ModifiedOn,
                        d.anonymous_reporting as AnonymousReporting,
                        d.escalate_after as EscalateAfter,
                        d.assets_enabled as AssetsEnabled,
                        d.users_enabled as UsersEnabled,
                        d.media_enabled as MediaEnabled,
                        d.incidents_in_geofence_only as IncidentsInGeofenceOnly,
                        d.permit_all_app_users as PermitAllAppUsers,
                        d.permit_all_field_staff as PermitAllFieldStaff,
                        d.whatsapp_to_app_users as WhatsappToAppUsers
                    FROM organisation_divisions as d   
                    JOIN site_module_association as sma on sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.organisation_id=@orgId AND d.status=@Status ");

                // A null or empty list adds no filter, so every active division of the
                // organisation is returned.
                if (divisionIds != null && divisionIds.Count > 0)
                {
                    // Ids that are not active divisions of this organisation with a Tickets
                    // association are dropped by the other conditions, so an id from another
                    // organisation never appears in the result.
                    query.Append(" and d.id IN @divisionIds ");
                }

                // The site filter limits which association rows can satisfy the join. A division
                // is returned when at least one of its active Tickets associations matches a
                // requested site or has site_id -1.
                if (siteIds != null && siteIds.Count > 0)
                {
                    // Rows with site_id -1 are kept regardless of the site filter, alongside rows
                    // for the requested sites.
                    query.Append(" and (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }

                // The join can produce one row per site association. Grouping by d.id leaves one
                // row per division.
                query.Append(" group by d.id order by d.division_name asc ");

                // Dapper expands list parameters used with IN into one parameter per element.
                // Lists that the query text does not reference are ignored.
                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds,
                    siteIds = siteIds,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                // OpenConnection is called only after the SQL text and parameter object are ready,
                // so nothing before this point depends on the connection.
                _isOpened = OpenConnection();
                // Dapper fills DivisionDBO by matching the column aliases in the SELECT to
                // property names. A column whose alias matches no property is ignored, and a
                // property with no column keeps its default value.
                return _conn.Query<DivisionDBO>(query.ToString(), parms).ToList();
            }
            finally
            {
                // Runs on success and on exception alike, with the flag exactly as OpenConnection
                // reported it, or false if the call was never reached.
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Fetch divisionIds for an organisation Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetAllActiveOrgDivisionIds(int orgId)
        {
            bool _isOpened = false;
            try
            {
                // Unlike GetAllDivisionsData, this does not join site_module_association, so it
                // also returns active divisions with no Tickets association. Its result can
                // therefore hold more ids than the listing queries return for the same
                // organisation.
                var query = @"SELECT id FROM organisation_divisions 
                        WHERE organisation_id = @OrgId AND status = @Status";
                var parms = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // No ORDER BY is applied, so the ids come back in whatever order MySQL produces
                // them.
                return _conn.Query<int>(query, parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Fetch all divisions async for an organisation Id with division id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<List<DivisionDBO>> GetAllDivisionsDataAsync(int orgId, List<int> divisionIds = null, List<int> siteIds = null)
        {
            bool _isOpened = false;
            try
            {
                // The SQL, filters and grouping match GetAllDivisionsData exactly, and only the
                // execution is asynchronous. Keeping the two texts identical keeps sync and async
                // callers seeing the same set of divisions.
                StringBuilder query = new StringBuilder(@"
                    SELECT d.id AS Id, 
                        d.division_name AS DivisionName, 
                        d.preferred_emails AS PreferredEmails,                                                          
                        d.created_at AS CreatedOn,
                        d.modified_at AS ModifiedOn,
                        d.anonymous_reporting AS AnonymousReporting,
                        d.escalate_after AS EscalateAfter,
                        d.assets_enabled AS AssetsEnabled,
                        d.users_enabled AS UsersEnabled,
                        d.media_enabled AS MediaEnabled,
                        d.incidents_in_geofence_only AS IncidentsInGeofenceOnly,
                        d.permit_all_app_users AS PermitAllAppUsers,
                        d.permit_all_field_staff AS PermitAllFieldStaff,
                        d.whatsapp_to_app_users AS WhatsappToAppUsers
                    FROM organisation_divisions AS d   
                    JOIN site_module_association AS sma ON sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.organisation_id=@orgId AND d.status=@Status ");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    query.Append(" AND d.id IN @divisionIds ");
                }
                // Same rule as the synchronous version: a division is kept when any one of its
                // associations matches a requested site or is stored with site_id -1.
                if (siteIds != null && siteIds.Count > 0)
                {
                    // Rows with site_id -1 are kept regardless of the site filter, as in the other
                    // site filters in this class.
                    query.Append(" AND (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }
                // The duplicate rows from several site associations collapse here to one per
                // division before sorting by name.
                query.Append(" GROUP BY d.id ORDER BY d.division_name ASC ");
                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds,
                    siteIds = siteIds,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // This await does not call ConfigureAwait(false), unlike GetDivisionsData, so the
                // continuation resumes on the caller's captured context when one exists.
                return (await _conn.QueryAsync<DivisionDBO>(query.ToString(), parms)).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Fetch all divisions data for an organisation Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<List<DivisionsDataDBO>> GetDivisionsData(int orgId, List<int> divisionIds = null, List<int> siteIds = null)
        {
            bool _isOpened = false;
            try
            {
                // Returns only Id and DivisionName, mapped to DivisionsDataDBO. The Tickets
                // association, organisation and status rules are the same as in
                // GetAllDivisionsData, so both methods select the same set of divisions.
                StringBuilder query = new StringBuilder(@"
                    SELECT d.id as Id, 
                        d.division_name as DivisionName
                    FROM organisation_divisions as d   
                    JOIN site_module_association as sma on sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.organisation_id=@orgId AND d.status=@Status");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    // Fragments here carry a leading space but no trailing one, and each later
                    // fragment begins with a space, so the SQL words stay separated whichever
                    // filters are added.
                    query.Append(" and d.id IN @divisionIds");
                }

                if (siteIds != null && siteIds.Count > 0)
                {
                    query.Append(" AND (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }

                // Grouping and sorting must be appended last, after every WHERE condition, or the
                // generated statement would be malformed.
                query.Append(" group by d.id order by d.division_name asc");
                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds,
                    siteIds = siteIds,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // ConfigureAwait(false) lets the continuation run on any thread. Nothing after the
                // await needs the caller's context, because it only converts the rows to a list.
                return (await _conn.QueryAsync<DivisionsDataDBO>(query.ToString(), parms).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Changes the passed DivisionDBO itself, setting its timestamps and defaulting its null
        /// flags, so the caller sees those values after the call. It then inserts one
        /// organisation_divisions row and returns its new id.
        /// </summary>
        public int CreateDivision(DivisionDBO division)
        {
            bool _isOpened = false;
            try
            {
                // ModifiedOn is set to the same instant as CreatedOn.
                division.CreatedOn = DateTime.UtcNow;
                division.ModifiedOn = division.CreatedOn;
                // On create, unset asset, user and media flags default to true, and the remaining
                // flags default to false.
                division.AssetsEnabled = !division.AssetsEnabled.HasValue ? true : division.AssetsEnabled;
                division.UsersEnabled = !division.UsersEnabled.HasValue ? true : division.UsersEnabled;
                division.MediaEnabled = !division.MediaEnabled.HasValue ? true : division.MediaEnabled;
                // Example: a division sent with AssetsEnabled null and IncidentsInGeofenceOnly
                // null is stored with assets_enabled true and incidents_in_geofence_only false. A
                // value the caller did set is kept unchanged.
                division.IncidentsInGeofenceOnly = !division.IncidentsInGeofenceOnly.HasValue ? false : division.IncidentsInGeofenceOnly;
                division.PermitAllAppUsers = !division.PermitAllAppUsers.HasValue ? false : division.PermitAllAppUsers;
                division.PermitAllFieldStaff = !division.PermitAllFieldStaff.HasValue ? false : division.PermitAllFieldStaff;
                division.WhatsAppToAppUsers = !division.WhatsAppToAppUsers.HasValue ? false : division.WhatsAppToAppUsers;

                // A null division throws at the first property access above, before
                // OpenConnection, so CloseConnection then receives false.
                _isOpened = OpenConnection();
                // The statement returns the new row id through LAST_INSERT_ID(). This relies on
                // the insert and the SELECT running on the same connection.
                string q = @"INSERT INTO organisation_divisions(division_name,created_at,
                                        modified_at,preferred_emails,preferred_phone_numbers,
                                        organisation_id,anonymous_reporting,
                                        assigned_to,duplicate_detection,dup_det_location_proximity,dup_det_timeframe,escalate_after,assets_enabled,users_enabled,media_enabled,incidents_in_geofence_only,permit_all_app_users,permit_all_field_staff,whatsapp_to_app_users, short_code)
                                        VALUES(@DivisionName,@CreatedOn,@ModifiedOn,@PreferredEmails,@PreferredPhoneNumbers,@OrganisationId,@AnonymousReporting,@AssignedToID,@DuplicateDetection,@DuplicateDetectionLocationProximity,@DuplicateDetectionTimeFrame,@EscalateAfter,@AssetsEnabled,@UsersEnabled,@MediaEnabled,@IncidentsInGeofenceOnly,@PermitAllAppUsers,@PermitAllFieldStaff,@WhatsAppToAppUsers, @ShortCode);
                                        SELECT LAST_INSERT_ID();";
                // Dapper reads each @Name from the DivisionDBO's properties. The INSERT returns no
                // result set, so the first value ExecuteScalar sees is the one from SELECT
                // LAST_INSERT_ID(). The status column is not written, so its value comes from the
                // table definition.
                return _conn.ExecuteScalar<int>(q, division);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// True when at least one asset type has this id.
        /// </summary>
        public bool CheckAssetTypeId(int id)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    id = id
                };

                _isOpened = OpenConnection();
                // count(id) always produces exactly one row, so ExecuteScalar never receives an
                // empty result. Any count of one or more gives true, and zero gives false.
                return _conn.ExecuteScalar<int>("select count(id) from asset_types where id = @id", parms) > 0 ? true : false;
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Writes one division_asset link. When divisionId is null, Dapper sends NULL for
        /// division_id. Duplicate links are not checked for here, so the result depends on the
        /// table's constraints.
        /// </summary>
        public void InsertDivisionIdandAssetTypeId(int? divisionId, int assetTypeId)
        {
            // _isOpened starts as true here, unlike in the other methods.
            bool _isOpened = true;
            try
            {
                var parms = new
                {
                    divisionId,
                    assetTypeId

                };
                _isOpened = OpenConnection();
                // The embedded line break and spaces are only whitespace inside the SQL text and
                // do not change the statement.
                _conn.Execute("insert into division_asset \r\n                    (division_id, asset_type_id)values(@divisionId, @assetTypeId)", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Fetch valid asset type ids
        /// </summary>
        /// <param name="assetTypeIds">List of asset type IDs to validate</param>
        /// <returns>List of valid asset type IDs that exist in asset_types table</returns>
        public List<int> GetValidAssetTypeIds(List<int> assetTypeIds)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ids = assetTypeIds
                };
                _isOpened = OpenConnection();
                // Ids not present in asset_types are simply absent from the result. Repeating an
                // id in the input does not repeat it in the output, because IN matches each table
                // row once.
                return _conn.Query<int>("SELECT id FROM asset_types WHERE id IN @ids", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Builds one multi-row INSERT so that all links for the division are written by a single
        /// statement rather than one round trip per id.
        /// </summary>
        public void BulkInsertDivisionAssetTypes(int? divisionId, List<int> assetTypeIds)
        {
            bool _isOpened = false;
            try
            {
                // Returning here still runs the finally block. OpenConnection has not been called,
                // so CloseConnection receives false.
                if (assetTypeIds == null || assetTypeIds.Count == 0)
                    return;

                string sql = "INSERT INTO division_asset (division_id, asset_type_id) VALUES ";

                var parameters = new DynamicParameters();
                // DivisionId is added once and referenced by every row tuple, so all inserted
                // links share the same division.
                parameters.Add("DivisionId", divisionId);
                // The indexed Select names each value's parameter by its position. For [7, 12] it
                // yields (@DivisionId, @AssetTypeId0) and (@DivisionId, @AssetTypeId1), with
                // AssetTypeId0 = 7 and AssetTypeId1 = 12.
                var valueStrings = assetTypeIds.Select((id, idx) =>
                {
                    parameters.Add(string.Format("AssetTypeId{0}", idx), id);
                    return string.Format("(@DivisionId, @AssetTypeId{0})", idx);
                }).ToList();

                // ToList above has already run the lambda, so every parameter exists before the
                // tuples are joined with commas after VALUES.
                sql += string.Join(",", valueStrings);

                _isOpened = OpenConnection();
                // Execute returns the number of inserted rows, which this method discards.
                _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns 0 when the name is not found.
        /// </summary>
        public int GetAssetTypeId(string assetType)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    assetType = assetType
                };

                _isOpened = OpenConnection();
                // The name must equal asset_type under the column's collation. If several rows
                // share the name, ExecuteScalar returns the id from the first row MySQL yields.
                return _conn.ExecuteScalar<int>("select id from asset_types where asset_type = @assetType", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Always stored with is_default set to 1. Returns the new id.
        /// </summary>
        public int CreateAssetType(string assetType, int? orgId)
        {
            bool _isOpened = false;
            try
            {
                var isDefault = 1;
                var parms = new
                {
                    assetType,
                    orgId,
                    isDefault
                };

                _isOpened = OpenConnection();
                // When orgId is null, Dapper writes NULL into org_id. The INSERT and SELECT
                // LAST_INSERT_ID() run as one command on one connection, so the id returned is
                // that of the row just inserted.
                return _conn.ExecuteScalar<int>(@"INSERT INTO asset_types (asset_type, org_id, is_default)
                    VALUES (@assetType, @orgId, @isDefault);SELECT LAST_INSERT_ID();", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Update the details of a division in DB
        /// </summary>
        /// <param name="division"></param>
        /// <returns>Returns the number of affected rows</returns>
        public int UpdateDivision(DivisionDBO division)
        {
            bool _isOpened = false;
            try
            {
                // On update, every unset flag becomes false, including assets, users and media,
                // which default to true on create. Callers must send every flag, or it will be
                // switched off.
                division.AssetsEnabled = !division.AssetsEnabled.HasValue ? false : division.AssetsEnabled;
                division.UsersEnabled = !division.UsersEnabled.HasValue ? false : division.UsersEnabled;
                division.MediaEnabled = !division.MediaEnabled.HasValue ? false : division.MediaEnabled;
                division.IncidentsInGeofenceOnly = !division.IncidentsInGeofenceOnly.HasValue ? false : division.IncidentsInGeofenceOnly;
                division.PermitAllAppUsers = !division.PermitAllAppUsers.HasValue ? false : division.PermitAllAppUsers;
                division.PermitAllFieldStaff = !division.PermitAllFieldStaff.HasValue ? false : division.PermitAllFieldStaff;
                division.WhatsAppToAppUsers = !division.WhatsAppToAppUsers.HasValue ? false : division.WhatsAppToAppUsers;
                // Any ModifiedOn the caller set is overwritten with the current UTC time. The
                // change is also visible on the caller's object after the call.
                division.ModifiedOn = System.DateTime.UtcNow;

                _isOpened = OpenConnection();
                // The organisation id in the WHERE clause means an Id from another organisation
                // updates nothing. The method then returns 0.
                string q = @"UPDATE organisation_divisions divs
                                    SET divs.division_name = @DivisionName,
                                    divs.preferred_emails = @PreferredEmails,
                                    divs.preferred_phone_numbers = @PreferredPhoneNumbers,
                                    divs.anonymous_reporting = @AnonymousReporting,
                                    divs.assigned_to = @AssignedToID,
                                    divs.modified_at = @ModifiedOn,
                                    divs.duplicate_detection = @DuplicateDetection,
                                    divs.dup_det_location_proximity = @DuplicateDetectionLocationProximity,
                                    divs.dup_det_timeframe = @DuplicateDetectionTimeFrame, 
                                    divs.escalate_after = @EscalateAfter,
                                    divs.assets_enabled = @AssetsEnabled,
                                    divs.users_enabled = @UsersEnabled,
                                    divs.media_enabled = @MediaEnabled,
                                    divs.incidents_in_geofence_only = @IncidentsInGeofenceOnly,
                                    divs.permit_all_app_users = @PermitAllAppUsers,
                                    divs.permit_all_field_staff = @PermitAllFieldStaff,
                                    divs.whatsapp_to_app_users = @WhatsAppToAppUsers
                                 WHERE divs.id=@Id AND divs.organisation_id=@OrganisationId";
                // Columns not in the SET list, such as created_at, organisation_id, status and
                // short_code, keep their stored values. The short code is changed through
                // UpdateTicketCategoryShortCode instead.
                return _conn.Execute(q, division);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public void DeleteAssetTypeIdInDivision(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId
                };
                _isOpened = OpenConnection();
                // Removes every asset type link of the division in one statement. The asset_types
                // rows themselves are not touched. Together with BulkInsertDivisionAssetTypes,
                // this can replace a division's whole set of links.
                _conn.Execute("delete from division_asset where division_id = @divisionId;", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Lists divisions across several organisations and adds the organisation name and the
        /// assigned user's phone details. Optional division, site and search filters narrow the
        /// set.
        /// </summary>
        public List<DivisionDBO> Get(List<int> orgIds, List<int> divisionIds = null, List<int> siteIds = null, string searchTerm = null)
        {
            bool _isOpened = false;
            try
            {
                // The left joins to users and countries keep divisions with no assigned user,
                // whose AssignedToCountryCode and AssignedToPhoneNumber then come back null.
                // Division status is compared with the literal 1, while the association row uses
                // @Status.
                StringBuilder q = new StringBuilder(@"
                    SELECT d.id as Id, 
                        d.division_name as DivisionName, 
                        d.preferred_emails as PreferredEmails,
                        d.organisation_id as OrganisationId,
                        d.created_at as CreatedOn,
                        d.modified_at as ModifiedOn,
                        d.anonymous_reporting as AnonymousReporting,
                        o.organisation_name as OrganisationName,
                        d.preferred_phone_numbers as PreferredPhoneNumbers,
                        c.phone_code as AssignedToCountryCode,
                        u.mobile_number as AssignedToPhoneNumber,
                        d.duplicate_detection as DuplicateDetection,
                        d.dup_det_location_proximity as DuplicateDetectionLocationProximity,
                        d.dup_det_timeframe as DuplicateDetectionTimeFrame,
                        d.escalate_after as EscalateAfter,
                        d.assets_enabled as AssetsEnabled,
                        d.users_enabled as UsersEnabled,
                        d.media_enabled as MediaEnabled,
                        d.incidents_in_geofence_only as IncidentsInGeofenceOnly,
                        d.permit_all_app_users as PermitAllAppUsers,
                        d.permit_all_field_staff as PermitAllFieldStaff,
                        d.whatsapp_to_app_users as WhatsappToAppUsers
                    from organisation_divisions as d 
                    join organisations o on d.organisation_id=o.id
                    left join users u on d.assigned_to=u.id
                    left join countries as c on u.country_id=c.id
                    join site_module_association as sma on sma.module_type_id = d.id
                        and sma.organisation_id = d.organisation_id
                        and sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        and sma.status = @Status
                    where d.organisation_id IN @orgIds and d.status=1");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    q.Append(" and d.id IN @divisionIds");
                }

                if (siteIds != null && siteIds.Count > 0)
                {
                    q.Append(" AND (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }

                // Matches the term against the name and against the created and modified dates
                // formatted like "05-Mar-2024". An empty or whitespace term adds no filter.
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    q.Append(" AND (");
                    q.Append(" d.division_name LIKE @SearchPattern");
                    // %b yields an abbreviated month name, so a term like "Mar" matches divisions
                    // created or modified in March of any year, as well as names containing "Mar".
                    q.Append(" OR DATE_FORMAT(d.created_at, '%d-%b-%Y') LIKE @SearchPattern");
                    q.Append(" OR DATE_FORMAT(d.modified_at, '%d-%b-%Y') LIKE @SearchPattern");
                    q.Append(")");
                }

                // Grouping by d.id keeps one row per division when several site associations
                // match. The group is closed before sorting by name.
                q.Append(" group by d.id order by d.division_name asc ");

                var parms = new
                {
                    orgIds = orgIds,
                    divisionIds = divisionIds,
                    siteIds = siteIds,
                    SearchPattern = "%" + searchTerm + "%",
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                return _conn.Query<DivisionDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Lists a single organisation's active divisions without the Tickets association join, so
        /// divisions with no site links are included, unlike Get.
        /// </summary>
        public List<DivisionDBO> GetByOrg(int orgId, List<int> divisionIds = null)
        {
            bool _isOpened = false;
            try
            {
                // The permit_all_*, whatsapp and assigned_to columns are not selected, so those
                // DivisionDBO properties keep their defaults in this result.
                StringBuilder q = new StringBuilder(@"SELECT d.id as Id, 
                                                          d.division_name as DivisionName, 
                                                          d.preferred_emails as PreferredEmails,
                                                          d.organisation_id as OrganisationId,
                                                          d.created_at as CreatedOn,
                                                          d.modified_at as ModifiedOn,
                                                          d.anonymous_reporting as AnonymousReporting,
                                                          o.organisation_name as OrganisationName,
                                                          d.preferred_phone_numbers as PreferredPhoneNumbers,
                                                          c.phone_code as AssignedToCountryCode,
                                                          u.mobile_number as AssignedToPhoneNumber,
                                                          d.duplicate_detection as DuplicateDetection,
                                                          d.dup_det_location_proximity as DuplicateDetectionLocationProximity,
                                                          d.dup_det_timeframe as DuplicateDetectionTimeFrame,
                                                          d.escalate_after as EscalateAfter,
                                                          d.assets_enabled as AssetsEnabled,
                                                          d.users_enabled as UsersEnabled,
                                                          d.media_enabled as MediaEnabled,
                                                          d.incidents_in_geofence_only as IncidentsInGeofenceOnly
                                                          from organisation_divisions as d 
                                                          join organisations o on d.organisation_id=o.id
                                                          left join users u on d.assigned_to=u.id
                                                          left join countries as c on u.country_id=c.id
                                                          where d.organisation_id=@orgId and d.status=1");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    q.Append(" and d.id IN @divisionIds");
                }

                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds
                };
                _isOpened = OpenConnection();
                return _conn.Query<DivisionDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Looks up an active division in the organisation by exact name under the column's
        /// collation. When names repeat, the first row MySQL returns is used.
        /// </summary>
        public DivisionDBO GetDivisionByName(int orgId, string name)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder(@"SELECT d.id as Id
                                                          from organisation_divisions as d where d.organisation_id=@orgId and d.division_name=@name and d.status=1");

                var parms = new
                {
                    orgId = orgId,
                    name = name
                };
                _isOpened = OpenConnection();
                // Only Id is populated. The result is null when no active division has this name.
                return _conn.Query<DivisionDBO>(q.ToString(), parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public DivisionDBO GetDivisionById(int divisionId, List<int> siteIds = null)
        {
            bool _isOpened = false;
            try
            {
                // There is no organisation filter, so any active division id can be found. With
                // several matching associations the query yields several rows, and FirstOrDefault
                // keeps only the first.
                StringBuilder q = new StringBuilder(@"
                    SELECT d.id as Id, 
                        d.division_name as DivisionName, 
                        d.preferred_emails as PreferredEmails,
                        d.preferred_phone_numbers as PreferredPhoneNumbers,
                        d.anonymous_reporting as AnonymousReporting,
                        d.assigned_to as AssignedToID,
                        d.organisation_id as OrganisationId,
                        d.created_at as CreatedOn,
                        d.modified_at as ModifiedOn,
                        o.organisation_name as OrganisationName,
                        d.duplicate_detection as DuplicateDetection,
                        d.dup_det_location_proximity as DuplicateDetectionLocationProximity,
                        d.dup_det_timeframe as DuplicateDetectionTimeFrame,
                        d.escalate_after as EscalateAfter,
                        d.assets_enabled as AssetsEnabled,
                        d.users_enabled as UsersEnabled,
                        d.media_enabled as MediaEnabled,
                        d.incidents_in_geofence_only as IncidentsInGeofenceOnly,
                        d.permit_all_app_users as PermitAllAppUsers,
                        d.permit_all_field_staff as PermitAllFieldStaff,
                        d.whatsapp_to_app_users as WhatsappToAppUsers
                    FROM organisation_divisions as d 
                    JOIN organisations o on d.organisation_id=o.id
                    JOIN site_module_association as sma on sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.id=@divisionId and d.status=1 ");

                if (siteIds != null && siteIds.Count > 0)
                {
                    q.Append(" AND (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }

                var parms = new
                {
                    divisionId = divisionId,
                    siteIds = siteIds,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // Returns null when the division is inactive, missing, or has no matching Tickets
                // site association.
                return _conn.Query<DivisionDBO>(q.ToString(), parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Collects the users assigned to any active incident in the division, reading only active
        /// assignment rows.
        /// </summary>
        public List<int> GetAllAssignedTicketUserId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId,
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // An incident can have several assignees, and a user can appear on many incidents.
                // Distinct leaves each user id once.
                return _conn.Query<int>(@"
                            SELECT ia.assigned_to
                            FROM incident_assignees ia
                            INNER JOIN incidents i ON i.id = ia.incident_id
                            WHERE i.division_id = @divisionId AND ia.status = @Status AND i.status = @Status", parms).Distinct().ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetAssetTypeIdByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId
                };

                _isOpened = OpenConnection();
                // The join to organisation_divisions only confirms that the division row exists.
                // Its status is not checked. Ids are returned in ascending order.
                return _conn.Query<int>(@"select da.asset_type_id as Id 
                    from division_asset as da inner join organisation_divisions as od 
                    on da.division_id = od.id where od.id = @divisionId 
                    order by da.asset_type_id asc;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Runs one insert per entry on a single command and returns the summed affected-row count.
        /// The inserts are not wrapped in a transaction, so a failure partway leaves the earlier
        /// rows in place.
        /// </summary>
        public int CreateCheckList(List<CheckListDBO> checkList)
        {
            // One MySqlCommand is reused for every entry. Its parameters are cleared and re-added
            // on each pass, so values from one entry cannot leak into the next.
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                // The command is created without a connection and is given _conn inside the loop,
                // before each execute.
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO checklists(division_id,question,display_order,status,is_mandatory,question_type,checklist_type,options,multi_select)
                                        VALUES(@DivisionId,@Question,@DisplayOrder,@Status,@IsMandatory,@QuestionType,@CheckListType,@OptionsStr,@MultiSelect);";
                // An empty list runs no insert and returns 0. A null list throws at Count, after
                // OpenConnection has been called.
                for (int j = 0; j < checkList.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("DivisionId", checkList[j].DivisionId);
                    cmd.Parameters.AddWithValue("Question", checkList[j].Question);
                    // A null DisplayOrder is stored as 0.
                    cmd.Parameters.AddWithValue("DisplayOrder", checkList[j].DisplayOrder ?? 0);
                    // Every new checklist is written active. Any Status value on the entry is
                    // ignored here, unlike CreateDefaultChecklist, which takes Status from the
                    // DBO.
                    cmd.Parameters.AddWithValue("Status", RecordStatus.Active);
                    cmd.Parameters.AddWithValue("IsMandatory", checkList[j].IsMandatory);
                    cmd.Parameters.AddWithValue("MultiSelect", checkList[j].MultiSelect);
                    cmd.Parameters.AddWithValue("QuestionType", checkList[j].QuestionType);
                    cmd.Parameters.AddWithValue("CheckListType", checkList[j].CheckListType);
                    cmd.Parameters.AddWithValue("OptionsStr", checkList[j].OptionsStr);
                    cmd.Connection = _conn;
                    // Each insert reports one affected row, so i ends equal to the number of
                    // entries when all succeed. For example, three entries give 3. An exception
                    // stops the loop and the count is lost.
                    i = i + cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            // The return follows the finally block, so CloseConnection has already run when the
            // count is handed back.
            return i;
        }

        public List<CheckListDBO> GetCheckListsByOrganisations(List<int> orgIds, List<int> divisionIds = null)
        {
            bool _isOpened = false;
            try
            {
                // Only the checklist's status is checked, not the owning division's. Aliases
                // ChecklistType here and CheckListType elsewhere both map, because Dapper falls
                // back to a case-insensitive property match.
                var q = @"SELECT d.id as Id, 
                                        d.division_id as DivisionId, 
                                        d.question as Question,
                                        d.display_order as DisplayOrder,
                                        d.status as Status,
                                        d.is_mandatory as IsMandatory,
                                        d.multi_select as MultiSelect,
                                        d.question_type as QuestionType,
                                        d.options as OptionsStr,
                                        d.checklist_type as ChecklistType
                                        from checklists as d
                                        join organisation_divisions as od on od.id=d.division_id
                                        where od.organisation_id IN @orgIds and d.status=1";

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    q += " and d.division_id IN @divisionIds";
                }

                // Sorting is by display_order alone across all requested divisions, so checklists
                // of different divisions interleave in the result.
                q += " order by d.display_order";

                var parms = new
                {
                    orgIds = orgIds,
                    divisionIds = divisionIds
                };
                _isOpened = OpenConnection();
                return _conn.Query<CheckListDBO>(q, parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<CheckListDBO> GetCheckListByOrganisation(int orgId, List<int> divisionIds = null)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder();
                // Same columns and rules as GetCheckListsByOrganisations, but for one
                // organisation, so the two should give the same rows for a single-id list.
                q.Append(@"SELECT d.id as Id, 
                                        d.division_id as DivisionId, 
                                        d.question as Question,
                                        d.display_order as DisplayOrder,
                                        d.status as Status,
                                        d.is_mandatory as IsMandatory,
                                        d.multi_select as MultiSelect,
                                        d.question_type as QuestionType,
                                        d.checklist_type as CheckListType,
                                        d.options as OptionsStr
                                        from checklists as d
                                        join organisation_divisions as od on od.id=d.division_id
                                        where od.organisation_id=@orgId and d.status=1");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    q.Append(" and d.division_id IN @divisionIds");
                }
                q.Append(" order by d.display_order ");

                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds
                };

                _isOpened = OpenConnection();
                return _conn.Query<CheckListDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetCheckListDetails(int? divId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divId = divId
                };

                _isOpened = OpenConnection();
                // Returns only the ids of active checklists for the division. A null divId
                // compares as division_id = NULL, which matches no row, so the list is empty.
                return _conn.Query<int>(@"SELECT c.id as Id
                                        from checklists as c
                                        WHERE c.division_id = @divId AND c.status=1", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public CheckListDetails GetCheckListByCheckListIdIncidentId(int checkListId, int incidentId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    checkListId = checkListId,
                    incidentId = incidentId
                };
                _isOpened = OpenConnection();
                // Returns null when there is no response row, or when the incident is inactive.
                return _conn.Query<CheckListDetails>(@"SELECT cr.answer as Answer,
                                cr.checklist_id as CheckListId,
                                c.question as Question,
                                i.id as IncidentId,
                                c.checklist_type as CheckListType
                                from incidents i
                                join checklist_reponses cr on cr.incident_id = i.id
                                join checklists c on c.id = cr.checklist_id
                                WHERE c.id = @checkListId AND i.id = @incidentId AND i.status = 1".ToString(), parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns the rows updated. A return of 0 means no response exists yet for this pair.
        /// </summary>
        public int UpdateCheckListResponseAnswer(CheckListDetails checkList)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                // Matches on the pair of checklist and incident. If several response rows share
                // that pair, all of them get the new answer. When this returns 0,
                // InsertCheckListResponse can create the row.
                return _conn.Execute(@"UPDATE checklist_reponses cr
                                SET cr.answer = @Answer
                                WHERE cr.checklist_id = @CheckListId AND cr.incident_id = @IncidentId;", checkList);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public int InsertCheckListResponse(CheckListDetails checkList)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                // Inserts one answer and returns its new id through LAST_INSERT_ID on the same
                // command, and hence on the same connection.
                return _conn.ExecuteScalar<int>(@"INSERT INTO checklist_reponses
                                (incident_id,checklist_id,answer)
                                 VALUES(@IncidentId,@CheckListId,@Answer);
                                 SELECT LAST_INSERT_ID();", checkList);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public int DeleteCheckListResponsesByIncidentId(int incidentId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    incidentId = incidentId
                };
                _isOpened = OpenConnection();
                // Hard delete of every answer for the incident, across all checklists. The return
                // value is the number of rows removed.
                return _conn.Execute(@"DELETE from  
                                 checklist_reponses 
                                 WHERE incident_id = @incidentId;", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        /// <summary>
        /// Runs one insert per response on one command, without a transaction. Returns the total
        /// rows inserted.
        /// </summary>
        public int CreateCheckListResponse(List<CheckListDetails> checkListResponse)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO checklist_reponses(incident_id,checklist_id,answer)
                                        VALUES(@IncidentId,@CheckListId,@Answer);";
                for (int j = 0; j < checkListResponse.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("IncidentId", checkListResponse[j].IncidentId);
                    cmd.Parameters.AddWithValue("CheckListId", checkListResponse[j].CheckListId);
                    cmd.Parameters.AddWithValue("Answer", checkListResponse[j].Answer);
                    cmd.Connection = _conn;
                    // Example: responses for checklists 4, 5 and 6 on one incident insert three
                    // rows and return 3. Duplicate pairs are not filtered out before inserting.
                    i = i + cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Deactivates checklists by setting status to 0. The rows are not deleted.
        /// </summary>
        public int UpdateCheckListStatus(List<int> checkListId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    checkListId = checkListId
                };
                _isOpened = OpenConnection();
                // Only the status changes, so the questions, options and order survive.
                // UpdateCheckList sets status back to 1, so it can reactivate a checklist.
                return _conn.Execute(@"UPDATE checklists c
                                        SET c.status=0 
                                        WHERE c.id IN @checkListId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Update the details of a CheckList in DB
        /// </summary>
        /// <param name="checkList"></param>
        /// <returns>Returns the number of affected rows</returns>
        public int UpdateCheckList(List<CheckListDBO> checkList)
        {
            bool _isOpened = false;
            try
            {
                // Each element must carry the Id of an existing checklist. An element whose Id
                // matches no row adds 0 to the total. division_id is never changed by this
                // statement.
                _isOpened = OpenConnection();

                // Dapper runs this update once for each checklist in the list and returns the
                // summed row count. Each matched row is also set back to active (status 1).
                return _conn.Execute(@"UPDATE checklists c
                                        SET c.status=1,
                                            c.question=@Question,
                                            c.is_mandatory=@IsMandatory,
                                            c.multi_select=@MultiSelect,
                                            c.display_order=@DisplayOrder,
                                            c.question_type = @QuestionType,
                                            c.checklist_type = @CheckListType,
                                            c.options = @OptionsStr
                                        WHERE c.id=@Id", checkList);

            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Reads the feature threshold from the package whose invoice period contains today's UTC
        /// date, with both ends inclusive. If there is no current invoice, or the package lacks the
        /// feature, ExecuteScalar yields 0.
        /// </summary>
        public int GetIncidentTypesLimit(int orgId)
        {
            bool _isOpened = false;
            try
            {
                var incidentTypesFeature = Features.NUMBER_OF_CUSTOMIZABLE_INCIDENT_TYPES;
                // Only the date part is used, so the comparison is per day.
                var today = DateTime.UtcNow.Date;
                var parms = new
                {
                    orgId = orgId,
                    incidentTypesFeature = incidentTypesFeature,
                    today = today
                };

                _isOpened = OpenConnection();
                // The organisation's current invoice is reached through organisations.invoice_id,
                // then its package, then that package's row for the feature. If several rows
                // matched, ExecuteScalar would take the first. A period ending on today's date
                // still counts, because end_date is compared with <=.
                return _conn.ExecuteScalar<int>(@"SELECT  pf.feature_threshold as FeatureThreshold
                                 FROM organisations o
                                    join invoices i on i.id = o.invoice_id 
                                    join packages p on p.id= i.package_id
                                    join  package_features pf on pf.package_id = p.id and pf.feature_id = @incidentTypesFeature     
                                    where o.id=@orgId and @today >= i.start_date and @today <= i.end_date;", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int GetDivisionsCount(int orgId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    orgId = orgId
                };

                _isOpened = OpenConnection();
                // Counts active divisions without requiring a Tickets association, so the number
                // can be larger than the length of the list GetAllDivisionsData returns.
                return _conn.ExecuteScalar<int>(@"SELECT count(*) 
                                   from organisation_divisions od
                                where od.organisation_id = @orgId and od.status=1", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public UserOrganisationDBO CheckUserExists(int? userId, int orgId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    orgId = orgId
                };

                _isOpened = OpenConnection();

                string q = (@"SELECT uo.user_id as UserId 
                                   from user_organisation uo
                                where uo.user_id=@userId and uo.organisation_id=@orgId");

                // Only UserId is filled in on the result, and the result is null when the user has
                // no row in the organisation. No is_active check is made. A null userId matches no
                // row.
                return _conn.Query<UserOrganisationDBO>(q, parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns 0 when no user matches the country and number.
        /// </summary>
        public int CheckUserExistByMobileNumber(int? countryId, string mobileNumber)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    countryId = countryId,
                    mobileNumber = mobileNumber
                };

                _isOpened = OpenConnection();

                // Both country and number must match exactly. If several users match, the first
                // row's id is returned. A null countryId matches no row, so the result is 0.
                return _conn.ExecuteScalar<int>(@"SELECT u.id as UserId                                       
                                        from users as u                                        
                                        where u.country_id=@countryId and u.mobile_number=@mobileNumber", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Runs one insert per entry and returns the total. No role_id is written.
        /// </summary>
        public int CreateDivisionFieldStaff(List<FieldStaffDBO> divisionStaffFields)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO division_field_staff(division_id,user_id)
                                        VALUES(@DivisionId,@UserId);";
                // One insert per entry, all on the same reused command. For example, two entries
                // return 2, while an empty list returns 0 without executing anything.
                for (int j = 0; j < divisionStaffFields.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("DivisionId", divisionStaffFields[j].DivisionId);
                    cmd.Parameters.AddWithValue("UserId", divisionStaffFields[j].UserId);
                    cmd.Connection = _conn;
                    i = i + cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Same as CreateDivisionFieldStaff, but it also writes role_id.
        /// </summary>
        public int CreateDivisionUsers(List<UserDivisionDBO> divisionStaffFields)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO division_field_staff(division_id,user_id,role_id)
                                        VALUES(@DivisionId,@UserId,@Role);";
                for (int j = 0; j < divisionStaffFields.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("DivisionId", divisionStaffFields[j].DivisionId);
                    cmd.Parameters.AddWithValue("UserId", divisionStaffFields[j].UserId);
                    cmd.Parameters.AddWithValue("Role", divisionStaffFields[j].Role);
                    cmd.Connection = _conn;
                    // The total counts inserted rows. A failure partway through leaves the earlier
                    // rows in place and throws, so no count is returned.
                    i = i + cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Fetch User org divisions async
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<List<UserDivisionDBO>> GetUserOrgDivisions(int userId, int orgId)
        {
            bool _isOpened = false;
            try
            {
                var param = new
                {
                    orgId = orgId,
                    userId = userId,
                    status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // Because of the od.* conditions in WHERE, rows whose division is missing are
                // excluded despite the left join.
                return (await _conn.QueryAsync<UserDivisionDBO>(@"SELECT dfs.role_id as Role,
                                        dfs.division_id as DivisionId
                                   from division_field_staff  dfs
                                left join organisation_divisions od on od.id = dfs.division_id
                                where od.organisation_id = @orgId and dfs.user_id=@userId and od.status=@status",
                                    param)).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<UserDivisionDBO> GetDistinctUserOrgDivisionsDetails(int orgId, int userId)
        {
            bool _isOpened = false;
            try
            {
                var param = new
                {
                    orgId = orgId,
                    userId = userId,
                    status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                // Takes (orgId, userId), the reverse order of GetUserOrgDivisions. DISTINCT over
                // division id and name collapses the rows that differ only by role, leaving one
                // row per division.
                return _conn.Query<UserDivisionDBO>(@"SELECT DISTINCT dfs.division_id as DivisionId,
                                        od.division_name as DivisionName
                                   from division_field_staff  dfs
                                left join organisation_divisions od on od.id = dfs.division_id
                                where od.organisation_id = @orgId and dfs.user_id = @userId and od.status = @status",
                                    param).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }


        /// <summary>
        /// The statement selects option_3 twice.
        /// </summary>
        public List<CheckListDBO> GetChecklistByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId
                };

                _isOpened = OpenConnection();

                // Reads every checklist of the division, including inactive ones.
                string q = (@"SELECT 
                                        id AS Id,
                                        division_id AS DivisionId, 
                                        question AS Question, 
                                        display_order AS DisplayOrder, 
                                        question_type AS QuestionType,                                        
                                        option_1 AS Option1, 
                                        option_2 AS Option2, 
                                        option_3 AS Option3, 
                                        option_3 AS Option3, 
                                        checklist_type AS ChecklistType, 
                                        no_of_options AS NoOfOPtions, 
                                        options AS OptionsStr,
                                        multi_select AS MultiSelect
                                        FROM checklists 
                                        WHERE division_id = @divisionId;");

                // Both the option_n columns and the options text are mapped, so a caller can read
                // either form. option_4 is not selected, so Option4 keeps its default value here.
                return _conn.Query<CheckListDBO>(q, parms).ToList();

            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// roleId defaults to the FieldStaff member of Role, and other roles can be read by passing
        /// their id. A null divId matches no rows.
        /// </summary>
        public List<FieldStaffDBO> GetDivisionFieldStaffData(int? divId, int roleId = (int)Role.FieldStaff)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divId = divId,
                    roleId = roleId,
                };

                _isOpened = OpenConnection();
                // The inner join to users drops any staff row whose user no longer exists. Phone
                // and name fields come from users, not from division_field_staff.
                return _conn.Query<FieldStaffDBO>(@"SELECT dfs.id as FieldStaffId,
                                        dfs.division_id as DivisionId, 
                                        dfs.user_id as UserId,
                                        u.mobile_number as MobileNumber,
                                        u.display_name as FieldStaffName,
                                        u.country_id as CountryId
                                   from division_field_staff  dfs
                                    join users u on u.id = dfs.user_id
                                where dfs.division_id = @divId AND dfs.role_id=@roleId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int DeleteDivisionFieldStaff(List<long> fieldStaffIds)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    fieldStaffIds = fieldStaffIds
                };
                _isOpened = OpenConnection();
                // Deletes by division_field_staff row id, not by user or division. The ids can
                // come from GetDivisionFieldStaffIds, which returns the same long type.
                return _conn.Execute(@"DELETE  from
                                        division_field_staff 
                                 WHERE id IN @fieldStaffIds", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        /// <summary>
        /// Deletes every division_field_staff row for the user, except those whose division is in
        /// the list. A null or empty list deletes all of the user's rows.
        /// </summary>
        public int DeleteDivisionsNotInList(List<int> allDivisionIdForUserId, int userId)
        {
            bool _isOpened = false;
            try
            {
                string deleteStr = @"DELETE  from  
                                        division_field_staff 
                                 WHERE user_id=@userId ";

                if (allDivisionIdForUserId != null && allDivisionIdForUserId.Count > 0)
                {
                    // Example: user 5 has rows for divisions 2, 3 and 8, and the list is [2, 8].
                    // Only the row for 3 is deleted. Role is not filtered, so every role row the
                    // user has in division 3 goes.
                    deleteStr += " AND division_id NOT IN @allDivisionIdForUserId ";
                }
                var parms = new
                {
                    allDivisionIdForUserId = allDivisionIdForUserId,
                    userId = userId
                };
                _isOpened = OpenConnection();
                return _conn.Execute(deleteStr, parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public int DeleteDivisionsByUserRoleId(int userId, int roleId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    roleId = roleId
                };
                _isOpened = OpenConnection();
                // Removes the user's rows for one role across every division and organisation.
                // Rows with other roles are left untouched.
                return _conn.Execute(@"DELETE  from
                                        division_field_staff
                                 WHERE user_id=@userId AND role_id=@roleId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public List<int> GetDivisionsByUserRoleId(int userId, int roleId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    roleId = roleId
                };
                // Excluding NULL division_id keeps every returned value a valid int. There is no
                // DISTINCT, so duplicate rows give duplicate ids.
                string divisionIds = (@"Select division_id from
                                 division_field_staff
                                 WHERE user_id=@userId AND role_id=@roleId
                                 AND division_id IS NOT NULL");
                _isOpened = OpenConnection();
                return _conn.Query<int>(divisionIds, parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<long> GetDivisionFieldStaffIds(int? divId)
        {
            bool _isOpened = false;
            try
            {

                var parms = new
                {
                    divId = divId
                };

                _isOpened = OpenConnection();
                // Returns the row ids of every role in the division, read as long, which matches
                // the List<long> that DeleteDivisionFieldStaff accepts.
                return _conn.Query<long>(@"SELECT dfs.Id as FieldStaffId
                                   from division_field_staff  dfs
                                where dfs.division_id = @divId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<long> GetDivisionFieldStaffRecordsForUserId(int userId)
        {
            bool _isOpened = false;
            try
            {

                var parms = new
                {
                    userId = userId
                };

                _isOpened = OpenConnection();
                // The values are distinct division ids taken from the user's rows across every
                // role and organisation, read as long.
                return _conn.Query<long>(@"SELECT distinct dfs.division_id
                                   from division_field_staff  dfs
                                where dfs.user_id = @userId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int UpdateDivisionFieldStaff(List<FieldStaffDBO> existingFieldStaff)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                // Dapper runs the update once per element and returns the summed row count.
                // role_id is left as stored. An element whose FieldStaffId matches no row adds 0.
                return _conn.Execute(@"UPDATE division_field_staff 
                                       SET division_id = @DivisionId,
                                           user_id = @UserId
                                 WHERE id = @FieldStaffId", existingFieldStaff);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }


        public List<FieldStaffDBO> GetAllDivisionFieldStaffData(List<int> orgId, int roleId = (int)Role.FieldStaff)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder();
                // The orgId parameter is a list, and IN expands it. Division status is not
                // checked. Users missing from the users table are dropped by the inner join.
                q.Append(@"SELECT dfs.id as FieldStaffId,
                                        u.display_name as FieldStaffName,
                                        dfs.division_id as DivisionId, 
                                        dfs.user_id as UserId,
                                        u.mobile_number as MobileNumber,
                                        u.country_id as CountryId
                                    from organisation_divisions d 
                                    join organisations org on org.id = d.organisation_id
                                    join division_field_staff  dfs on dfs.division_id = d.id
                                    join users u on u.id = dfs.user_id
                                where org.id IN @orgId and dfs.role_id=@roleId");

                var parms = new
                {
                    orgId = orgId,
                    roleId = roleId
                };

                _isOpened = OpenConnection();
                return _conn.Query<FieldStaffDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public List<IncidentHistoryAttachmentDBO> GetAllDivisionAttachments(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId,
                    entityType = EntityType.Divisions
                };

                _isOpened = OpenConnection();
                // The entity_type filter restricts results to division attachments, so rows of
                // another entity type that share the same id are not returned.
                return _conn.Query<IncidentHistoryAttachmentDBO>(@"SELECT a.id as Id, 
                                a.entity_type as EntityType, 
                                a.entity_id as EntityId,
                                a.attachment_type as AttachmentTypeName,
                                a.path as Path,
                                a.created as Created,
                                a.created_by as CreatedBy,
                                a.file_name as FileName
                                from attachments as a 
                                where a.entity_id=@divisionId and a.entity_type=@entityType", parms).ToList();

            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int DeleteDivisionAttachment(List<int> attachmentIds)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    AttachmentIds = attachmentIds
                };

                _isOpened = OpenConnection();
                // Deletes database rows by attachment id only. Any file referenced by the path
                // column is not touched by this method.
                return _conn.Execute(@"DELETE FROM  
                                        attachments
                                 WHERE id IN @AttachmentIds", parms);

            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        /// <summary>
        /// This is a soft delete. Status becomes 0 and modified_at is stamped, and the row stays in
        /// place. The query filters on id only, not on organisation.
        /// </summary>
        public int DeleteDivision(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId,
                    modifiedOn = DateTime.UtcNow
                };
                _isOpened = OpenConnection();
                // Related rows in site_module_association, division_field_staff, checklists,
                // division_asset and escalate_master are left in place, so they must be cleared
                // separately if needed.
                return _conn.Execute(@"UPDATE organisation_divisions 
                                       SET status = 0,
                                           modified_at = @modifiedOn
                                 WHERE id = @divisionId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<FieldStaffDBO> GetAllFieldStaff(List<int> orgIds, List<int> divisionIds, List<int?> locationIds = null)
        {
            bool _isOpened = false;
            try
            {
                // The role is written into the SQL as a literal, and the method takes no role
                // parameter. Users without a matching countries row are dropped by the inner join.
                // ST_AsText turns the organisation's center geometry into text for CenterText.
                StringBuilder q = new StringBuilder();
                // For users with a nonzero mobile_number, UserUid is returned as null.
                q.Append(@"SELECT DISTINCT
                                        dfs.user_id as UserId,
                                        u.mobile_number as MobileNumber,
                                        u.display_name as FieldStaffName,
                                        u.email as Email,
                                        u.whatsapp_number as WhatsAppNumber,
                                        u.first_name as FirstName,
                                        u.last_name as LastName,
                                        c.phone_code as CountryCode,
                                        u.created as CreatedOn,
                                        u.modified as ModifiedOn,
                                        u.latitude as Latitude,
                                        u.longitude as Longitude,
                                        u.location as Location,
                                        if(u.mobile_number,null,u.user_uid) as UserUid,
                                        ST_AsText(org.center) as CenterText,
                                        org.zoom_level as ZoomLevel,
                                        org.organisation_name as OrganisationName,
                                        org.id as OrganisationId
                                    from division_field_staff dfs
                                    join users u on u.id = dfs.user_id
                                    join countries c on c.id = u.country_id
                                    left join incident_sites as s on s.user_id=u.id
                                    join organisation_divisions as od on od.id=dfs.division_id
                                    join organisations org on org.id = od.organisation_id
                                where od.organisation_id IN @orgIds and dfs.role_id=3");

                // The filter applies whenever the list is non-null, including when it is empty.
                // The left join to incident_sites can repeat a user, so grouping by u.id collapses
                // the repeats.
                if (locationIds != null)
                {
                    q.Append(" AND s.incident_location_id IN @LocationIds ");
                }

                // A user in several organisations or divisions appears once. The organisation
                // columns for that user then come from one of its matching rows, with no rule
                // choosing which.
                q.Append(" group by u.id order by u.display_name ");

                // divisionIds is passed in but is not referenced by the query.
                var parms = new
                {
                    orgIds = orgIds,
                    divisionIds = divisionIds,
                    LocationIds = locationIds
                };

                _isOpened = OpenConnection();
                return _conn.Query<FieldStaffDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<FieldStaffDBO> GetResponsibleDivisions(int userId, int orgId, int roleId = (int)Role.FieldStaff)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder();
                // GROUP BY returns each division once, even when the user has duplicate rows for
                // it under the given role.
                q.Append(@"SELECT dfs.division_id AS DivisionId, od.division_name AS DivisionName 
                                FROM division_field_staff dfs
                                JOIN organisation_divisions od ON od.id = dfs.division_id
                                WHERE dfs.user_id = @userId AND od.organisation_id = @orgId AND dfs.role_id = @roleId
                                GROUP BY dfs.division_id");

                var parms = new
                {
                    userId = userId,
                    orgId = orgId,
                    roleId = roleId
                };

                _isOpened = OpenConnection();
                return _conn.Query<FieldStaffDBO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<FieldStaffDBO> GetUserSpecificFieldData(int userId, int roleId = (int)Role.FieldStaff)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    roleId = roleId
                };


                _isOpened = OpenConnection();
                // Covers every organisation the user belongs to. Each row pairs one of the user's
                // division rows with its division name, organisation name and the user's country
                // phone code.
                return _conn.Query<FieldStaffDBO>(@"SELECT dfs.id as FieldStaffId,
                                        dfs.division_id as DivisionId, 
                                        dfs.user_id as UserId,
                                        u.display_name as FieldStaffName,
                                        u.mobile_number as MobileNumber,
                                        d.division_name as DivisionName,
                                        org.organisation_name as OrganisationName,
                                       c.phone_code as CountryCode
                                    from organisation_divisions d 
                                    join organisations org on org.id = d.organisation_id
                                    join division_field_staff  dfs on dfs.division_id = d.id
                                    join users u on u.id = dfs.user_id
                                    join countries c on c.id = u.country_id
                                where dfs.user_id = @userId and dfs.role_id=@roleId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// A missing row comes back as 0, not null, because ExecuteScalar&lt;int&gt; is used.
        /// </summary>
        public int? CheckUserExistsInUserOrganisations(int? orgId, int? userId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    orgId = orgId,
                    userId = userId
                };

                _isOpened = OpenConnection();
                // No is_active check is made, so an inactive membership still returns the user id.
                return _conn.ExecuteScalar<int>(@"SELECT u.user_id as UserId
                                        from user_organisation as u                                
                                        where u.organisation_id = @orgId AND u.user_id = @userId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns a count, so 0 means no record exists.
        /// </summary>
        public int? CheckUserDivisionRecordExists(int userId, int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId,
                    userId = userId
                };

                _isOpened = OpenConnection();
                // Role is not filtered, so a row of any role counts. A user holding two roles in
                // the division yields 2.
                return _conn.ExecuteScalar<int>(@"select count(id)
                                    from division_field_staff as dfs 
                                    where dfs.division_id=@divisionId and dfs.user_id=@userId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Inserts one division_field_staff row. The returned value stays 0 whatever
        /// ExecuteNonQuery reports.
        /// </summary>
        public int CreateDivisionFieldStaffForUserIdAndDivisionId(int userId, int divisionId, int roleId)
        {

            bool _isOpened = false;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                var cmd = new MySql.Data.MySqlClient.MySqlCommand();
                cmd.CommandText = @"INSERT INTO division_field_staff(division_id,user_id, role_id)
                                        VALUES(@DivisionId,@UserId, @RoleId);";

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("DivisionId", divisionId);
                cmd.Parameters.AddWithValue("UserId", userId);
                cmd.Parameters.AddWithValue("RoleId", roleId);
                cmd.Connection = _conn;
                cmd.ExecuteNonQuery();

            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Stores one escalation rule for a division as several escalate_master rows, one per
        /// non-email notification type. The rows are tied together by ParentUuid, which
        /// GetEscalateMaster later groups on.
        /// </summary>
        public int InsertEscalateMasterForDivision(EscalateDBO escalateNotification)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                // The caller's CreatedOn is kept when set. Otherwise the current UTC time is used,
                // and it is written into the DBO itself.
                escalateNotification.CreatedOn = !escalateNotification.CreatedOn.HasValue ? DateTime.UtcNow : escalateNotification.CreatedOn;
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO escalate_master(division_id,user_id,parent_uuid,
                                        days_after_escalation,hrs_after_escalation,mins_after_escalation,
                                        notification_type,created,assigned_to_notification)
                                        VALUES(@DivisionId,@UserId,@ParentUuid,@Days,@Hrs,@Min,@NotificationType,@CreatedOn,@AssignedToNotification);";

                // Each notification type becomes its own escalate_master row, and all of them
                // share ParentUuid. Email is skipped here because
                // InsertEscalateMasterForEmailDivision stores it as a single row.
                for (int j = 0; j < escalateNotification.NotificationTypeIds.Count; j++)
                {
                    // The comparison is between strings, so NotificationTypeIds must hold each
                    // type's integer value as text. For example, a list with the email value and
                    // two others inserts two rows and returns 2.
                    int email = (int)EscalateNotificationType.email;
                    if (escalateNotification.NotificationTypeIds[j] != email.ToString())
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("DivisionId", escalateNotification.DivisionId);
                        // A null UserId is stored as an empty string rather than NULL.
                        cmd.Parameters.AddWithValue("UserId", escalateNotification.UserId != null ? escalateNotification.UserId.ToString() : string.Empty);
                        cmd.Parameters.AddWithValue("ParentUuid", escalateNotification.ParentUuid);
                        cmd.Parameters.AddWithValue("Days", escalateNotification.Days);
                        cmd.Parameters.AddWithValue("Hrs", escalateNotification.Hrs);
                        cmd.Parameters.AddWithValue("Min", escalateNotification.Min);
                        cmd.Parameters.AddWithValue("NotificationType", escalateNotification.NotificationTypeIds[j]);
                        // All rows of the rule share one CreatedOn, because it is set on the DBO
                        // once before the loop.
                        cmd.Parameters.AddWithValue("CreatedOn", escalateNotification.CreatedOn);
                        // The bool is stored as 0 or 1.
                        cmd.Parameters.AddWithValue("AssignedToNotification", Convert.ToInt32(escalateNotification.AssignedToNotification));
                        cmd.Connection = _conn;
                        i = i + cmd.ExecuteNonQuery();
                    }
                }

            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Like InsertEscalateMasterForDivision, but email is not skipped, assigned_to_notification
        /// is not written, and UserId is passed without conversion.
        /// </summary>
        public int InsertEscalateMasterForUser(EscalateDBO escalateNotification)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                escalateNotification.CreatedOn = !escalateNotification.CreatedOn.HasValue ? DateTime.UtcNow : escalateNotification.CreatedOn;
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO escalate_master(division_id,user_id,parent_uuid,
                                        days_after_escalation,hrs_after_escalation,mins_after_escalation,
                                        notification_type,created)
                                        VALUES(@DivisionId,@UserId,@ParentUuid,@Days,@Hrs,@Min,@NotificationType,@CreatedOn);";

                // Inserts one row per entry of NotificationTypeIds, all with the same ParentUuid,
                // delay and CreatedOn. An empty list inserts nothing and returns 0.
                for (int j = 0; j < escalateNotification.NotificationTypeIds.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("DivisionId", escalateNotification.DivisionId);
                    cmd.Parameters.AddWithValue("UserId", escalateNotification.UserId);
                    cmd.Parameters.AddWithValue("ParentUuid", escalateNotification.ParentUuid);
                    cmd.Parameters.AddWithValue("Days", escalateNotification.Days);
                    cmd.Parameters.AddWithValue("Hrs", escalateNotification.Hrs);
                    cmd.Parameters.AddWithValue("Min", escalateNotification.Min);
                    cmd.Parameters.AddWithValue("NotificationType", escalateNotification.NotificationTypeIds[j]);
                    cmd.Parameters.AddWithValue("CreatedOn", escalateNotification.CreatedOn);
                    cmd.Connection = _conn;
                    i = i + cmd.ExecuteNonQuery();
                }

            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        public int InsertEscalateMasterForEmailDivision(EscalateDBO escalateNotification)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                escalateNotification.CreatedOn = !escalateNotification.CreatedOn.HasValue ? DateTime.UtcNow : escalateNotification.CreatedOn;
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO escalate_master(division_id,user_id,parent_uuid,
                                        days_after_escalation,hrs_after_escalation,mins_after_escalation,
                                        notification_type,created,assigned_to_notification)
                                        VALUES(@DivisionId,@UserIds,@ParentUuid,@Days,@Hrs,@Min,@NotificationType,@CreatedOn,@AssignedToNotification);";

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("DivisionId", escalateNotification.DivisionId);
                // The email row stores UserIds as one value. Other code then edits that value as a
                // comma-separated list (see DeleteEscalateMasterByUserId and
                // UpdateEscalateMasterForEmailDivision).
                cmd.Parameters.AddWithValue("UserIds", escalateNotification.UserIds);
                cmd.Parameters.AddWithValue("ParentUuid", escalateNotification.ParentUuid);
                cmd.Parameters.AddWithValue("Days", escalateNotification.Days);
                cmd.Parameters.AddWithValue("Hrs", escalateNotification.Hrs);
                cmd.Parameters.AddWithValue("Min", escalateNotification.Min);
                // The notification type is always email here, whatever NotificationTypeIds holds.
                cmd.Parameters.AddWithValue("NotificationType", (int)EscalateNotificationType.email);
                cmd.Parameters.AddWithValue("CreatedOn", escalateNotification.CreatedOn);
                cmd.Parameters.AddWithValue("AssignedToNotification", Convert.ToInt32(escalateNotification.AssignedToNotification));
                cmd.Connection = _conn;
                // Exactly one row is inserted per call, so the return is 1 when it succeeds.
                i = i + cmd.ExecuteNonQuery();

            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        public int DeleteEscalateMasterByDivisionId(int DivisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = DivisionId
                };
                _isOpened = OpenConnection();
                // Removes every rule row of the division, for every notification type and user.
                // Any escalate_cron rows that refer to them are not touched here.
                return _conn.Execute(@"DELETE from escalate_master                                  
                                             Where division_id=@DivisionId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public void DeleteEscalateMasterByUserId(int userId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    UserId = userId
                };

                // Removes one id from the comma-separated user_id list. Spaces are stripped, and
                // the list is wrapped in leading and trailing commas so that only whole entries
                // match. For example, ",12,3,45," with @UserId 3 becomes ",12,45,", which trims to
                // "12,45". An id of 4 would not touch 45.
                string updateQuery = @"UPDATE escalate_master
                                       SET user_id = TRIM(BOTH ',' FROM REPLACE(CONCAT(',', REPLACE(user_id, ' ', ''), ','), CONCAT(',', @UserId, ','), ','))
                                       WHERE FIND_IN_SET(@UserId, REPLACE(user_id, ' ', '')) > 0;";

                // This runs after the update because a row whose only entry was the removed id is
                // left with an empty user_id. Those rows are dropped here.
                string selectQuery = @"SELECT id FROM escalate_master WHERE FIND_IN_SET(@UserId, REPLACE(user_id, ' ', '')) > 0;";
                string deleteQuery = @"DELETE FROM escalate_master WHERE TRIM(user_id) = '' AND id IN @Ids;";
                _isOpened = OpenConnection();
                // The ids are collected while the rows still contain the user, so the later delete
                // can only target rows this call has modified.
                var ids = _conn.Query<int>(selectQuery, parms).ToList();
                // The update must run before the delete. Reversing them would keep the rows that
                // the update has just emptied.
                _conn.Execute(updateQuery, parms);
                if (ids.Count > 0)
                {
                    // A single-entry row such as "3" becomes ",3,", then ",", then an empty string
                    // after trimming, so it matches the empty check and is deleted. A row like
                    // "3,7" becomes "7" and stays.
                    _conn.Execute(deleteQuery, new { Ids = ids });
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns one summary row per rule, without users or notification types. Those are read
        /// per ParentUuid through GetEscalateUserByUUID and GetEscalateNotificationTypeByUUID.
        /// </summary>
        public List<EscalateDBO> GetEscalateMaster(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId
                };


                _isOpened = OpenConnection();
                // TotalMins turns days, hours and minutes into one offset so rules sort by delay.
                // For example, 1 day, 2 hours and 30 minutes gives 1*1440 + 2*60 + 30 = 1590.
                // Grouping by parent_uuid returns one row per rule, even though a rule is stored
                // as one row per notification type.
                return _conn.Query<EscalateDBO>(@"SELECT 
                em.days_after_escalation as Days,
                em.hrs_after_escalation as Hrs,
                em.mins_after_escalation as Min,
                days_after_escalation*24*60+hrs_after_escalation*60+mins_after_escalation As TotalMins ,
                em.division_id as DivisionId,
                em.parent_uuid as ParentUuid,
                em.assigned_to_notification AS AssignedToNotification
                from escalate_master as em
                where em.division_id=@divisionId
                group by em.parent_uuid order by TotalMins asc", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<EscalateDBO> GetEscalateRecordsByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    divisionId = divisionId
                };


                _isOpened = OpenConnection();
                // This returns one row per parent_uuid, as in GetEscalateMaster, but in no
                // particular order.
                return _conn.Query<EscalateDBO>(@"SELECT 
                                em.days_after_escalation as Days,
                                em.hrs_after_escalation as Hrs,
                                em.mins_after_escalation as Min,
                                em.division_id as DivisionId,
                                em.parent_uuid as ParentUuid,
                                em.assigned_to_notification AS AssignedToNotification
                                from escalate_master as em
                                where em.division_id=@divisionId
                                group by em.parent_uuid;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<string> GetEscalateUserByUUID(string ParentUuid)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ParentUuid = ParentUuid
                };


                _isOpened = OpenConnection();
                // Grouping returns each distinct stored user_id value once. For an email row, that
                // value is a whole comma-separated list and comes back as one string.
                return _conn.Query<string>(@"SELECT 
                em.user_id as UserId
                from escalate_master as em
                where em.parent_uuid=@ParentUuid group by em.parent_uuid,em.user_id", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<string> GetEscalateNotificationTypeByUUID(string ParentUuid)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ParentUuid = ParentUuid
                };


                _isOpened = OpenConnection();
                // Gives one string per distinct notification type stored under the rule, which can
                // be compared with the values that were passed in NotificationTypeIds.
                return _conn.Query<string>(@"SELECT 
                em.notification_type as NotificationType
                from escalate_master as em
                where em.parent_uuid=@ParentUuid group by em.notification_type", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        public List<CheckListDBO> GetAllCheckListWithMCQs()
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();

                // Selects MCQ checklists whose options JSON is not yet set, which are the rows
                // that UpdateOptionJsonByCheckListId fills in.
                return _conn.Query<CheckListDBO>(@"SELECT id as Id, 
                                division_id as DivisionId, 
                                question as Question,
                                display_order as DisplayOrder,
                                status as Status,
                                is_mandatory as IsMandatory,
                                multi_select as MultiSelect,
                                question_type as QuestionType,
                                option_1 as Option1,
                                option_2 as Option2,
                                option_3 as Option3,
                                option_4 as Option4,
                                no_of_options as NumberOfOptions
                                FROM checklists
                                WHERE question_type = 'MCQ' AND options IS NULL;").ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int UpdateOptionJsonByCheckListId(int id, string optionJsonStr)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    optionJsonStr = optionJsonStr,
                    id = id
                };

                _isOpened = OpenConnection();
                // Overwrites the options column of one checklist with the text as given. Nothing
                // here checks that it is valid JSON.
                return _conn.Execute(@"UPDATE checklists
                                SET options=@optionJsonStr 
                                WHERE id = @id", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns 0 when no active division has this name.
        /// </summary>
        public int GetDivisionIdByDivisionName(string divisionName, int orgId)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                var parms = new
                {
                    divisionName = divisionName,
                    orgId = orgId
                };

                // FirstOrDefault on Query<int> gives 0 when no row matches. Unlike
                // GetDivisionByName, only the id is returned.
                return _conn.Query<int>(@"SELECT id FROM organisation_divisions 
                                WHERE division_name = @divisionName AND organisation_id = @orgId AND status = 1;", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns 0 when no active checklist matches.
        /// </summary>
        public int GetCheckListIdByQuestion(string question, int divisionId)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                var parms = new
                {
                    question = question,
                    divisionId = divisionId
                };

                // The question text must match exactly within the division. When several active
                // checklists share the text, the first id returned is used.
                return _conn.Query<int>(@"SELECT id FROM checklists 
                                WHERE question = @question AND division_id = @divisionId AND status = 1;", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public Dictionary<int, DivisionDBO> GetDivisionsByIds(List<int> divisionIds)
        {
            bool _isOpened = false;

            try
            {

                // An empty or null list returns an empty map without opening the connection.
                if (divisionIds == null || !divisionIds.Any())
                {
                    return new Dictionary<int, DivisionDBO>();
                }

                var parms = new
                {
                    divisionIds = divisionIds
                };
                // Inactive or unknown ids simply have no key in the map, so callers must check
                // with TryGetValue or ContainsKey before indexing.
                _isOpened = OpenConnection();
                // The result is keyed by division id. GroupBy keeps only the first row for an id,
                // so duplicates cannot break ToDictionary. An Id that reads back as null would
                // throw at g.Key.Value.
                return _conn.Query<DivisionDBO>(@"SELECT d.id as Id, 
                                        d.division_name as DivisionName, 
                                        d.preferred_emails as PreferredEmails,
                                        d.preferred_phone_numbers as PreferredPhoneNumbers,
                                        d.anonymous_reporting as AnonymousReporting,
                                        d.assigned_to as AssignedToID,
                                        d.organisation_id as OrganisationId,
                                        d.created_at as CreatedOn,
                                        d.modified_at as ModifiedOn,
                                        d.duplicate_detection as DuplicateDetection,
                                        d.dup_det_location_proximity as DuplicateDetectionLocationProximity,
                                        d.dup_det_timeframe as DuplicateDetectionTimeFrame,
                                        d.escalate_after as EscalateAfter,
                                        d.assets_enabled as AssetsEnabled,
                                        d.users_enabled as UsersEnabled,
                                        d.media_enabled as MediaEnabled,
                                        d.incidents_in_geofence_only as IncidentsInGeofenceOnly,
                                        d.permit_all_app_users as PermitAllAppUsers,
                                        d.permit_all_field_staff as PermitAllFieldStaff,
                                        d.whatsapp_to_app_users as WhatsappToAppUsers
                                    from organisation_divisions as d
                                    where d.id IN @divisionIds and d.status=1 ", parms).GroupBy(d => d.Id).ToDictionary(
                                        g => g.Key.Value,
                                        g => g.FirstOrDefault()
                                    );
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public Dictionary<int, List<CheckListDBO>> GetCheckListIdByDivisionIds(List<int> divisionIds)
        {
            bool _isOpened = false;
            try
            {
                // An empty or null list returns an empty map without touching the database.
                if (divisionIds == null || !divisionIds.Any())
                {
                    return new Dictionary<int, List<CheckListDBO>>();
                }

                // Divisions with no active checklists have no key in the resulting map. Each list
                // keeps the order in which the rows were read.
                _isOpened = OpenConnection();

                var parms = new
                {
                    divisionIds = divisionIds
                };

                // Rows without a DivisionId are dropped before grouping. Each division maps to its
                // active checklist rows.
                return _conn.Query<CheckListDBO>(@"SELECT d.id as Id, 
                                        d.division_id as DivisionId, 
                                        d.question as Question,
                                        d.display_order as DisplayOrder,
                                        d.status as Status,
                                        d.is_mandatory as IsMandatory,
                                        d.multi_select as MultiSelect,
                                        d.question_type as QuestionType,
                                        d.options as OptionsStr,
                                        d.checklist_type as ChecklistType
                                        from checklists as d
                                        where d.division_id IN @divisionIds and d.status=1", parms).Where(u => u.DivisionId.HasValue).GroupBy(c => c.DivisionId.Value).ToDictionary(
                        g => g.Key,
                        g => g.ToList()
                    );
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public void InsertBulkCheckListResponses(List<CheckListDetails> checkList, List<long> incidentIds)
        {
            bool _isOpened = false;
            try
            {
                var listToInsert = new List<CheckListDetails>();
                for (int i = 0; i < checkList.Count; i++)
                {
                    // The index i is shared by checkList and incidentIds. Entry i's answer goes to
                    // incident i, so incidentIds must be at least as long as checkList. Entries
                    // with CheckListId 0 are skipped, but they still consume their index.
                    if (checkList[i].CheckListId != 0)
                    {
                        // Example: checklist ids [10, 0, 12] with incidentIds [100, 101, 102]
                        // insert (100, 10) and (102, 12). The entry with id 0 is skipped, but its
                        // index still moves on.
                        listToInsert.Add(new CheckListDetails()
                        {
                            IncidentId = incidentIds[i],
                            CheckListId = checkList[i].CheckListId,
                            Answer = checkList[i].Answer
                        });
                    }
                }

                _isOpened = OpenConnection();
                // Dapper runs this insert once for each element of listToInsert. If the list is
                // empty, nothing is inserted.
                _conn.Execute(@"INSERT INTO checklist_reponses
                                (incident_id, checklist_id, answer)
                                 VALUES(@IncidentId, @CheckListId, @Answer);", listToInsert);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        /// <summary>
        /// Filters by the field staff role.
        /// </summary>
        public FieldStaffDBO GetDivisionFieldStaffByUserIdAndDivisionId(int userId, int divId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    divId = divId,
                    roleId = Role.FieldStaff,
                };

                _isOpened = OpenConnection();
                // Returns the first matching row, or null when the user has no field staff row in
                // the division. Role is read back from role_id.
                return _conn.Query<FieldStaffDBO>(@"SELECT dfs.id as FieldStaffId,
                                 dfs.division_id as DivisionId, 
                                 dfs.user_id as UserId,
                                 dfs.role_id as Role
                                 FROM division_field_staff  dfs
                                 WHERE dfs.user_id = @userId AND dfs.division_id = @divId AND dfs.role_id = @roleId;", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Filters by the subscriber role.
        /// </summary>
        public FieldStaffDBO GetDivisionFieldStaffBySystemUserIdAndDivisionId(int userId, int divId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    divId = divId,
                    roleId = Role.Subscriber,
                };

                _isOpened = OpenConnection();
                // Same statement as GetDivisionFieldStaffByUserIdAndDivisionId. Only the role
                // value bound to @roleId differs.
                return _conn.Query<FieldStaffDBO>(@"SELECT dfs.id as FieldStaffId,
                                 dfs.division_id as DivisionId, 
                                 dfs.user_id as UserId,
                                 dfs.role_id as Role
                                 FROM division_field_staff  dfs
                                 WHERE dfs.user_id = @userId AND dfs.division_id = @divId AND dfs.role_id = @roleId;", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<UserOrganisationDBO> GetSelectAllDivision(int orgId)
        {

            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();

                var parms = new
                {
                    orgId = orgId
                };

                // Only active memberships with both select-all flags set are returned.
                return _conn.Query<UserOrganisationDBO>(@"SELECT uo.user_id as UserId,
                                        uo.role_id as Role
                                        FROM user_organisation as uo
                                        WHERE uo.select_all_division = 1 and uo.select_all_division_field_staff = 1
                                        and uo.organisation_id=@orgId and uo.is_active=1;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }

        }

        public List<UserOrganisationDBO> GetUsersByRolefromUserOrganisation(int orgId, int roleId)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                var parms = new
                {
                    orgId = orgId,
                    roleId = roleId
                };
                // Returns the active members of the organisation who hold the given role. Each row
                // carries the user id and that role.
                return _conn.Query<UserOrganisationDBO>(@"SELECT uo.user_id as UserId,
                                        uo.role_id as Role
                                        FROM user_organisation as uo
                                        WHERE uo.role_id = @roleId and uo.organisation_id=@orgId and uo.is_active=1;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<UserOrganisationDBO> GetRemainingUsersByRolefromUserOrganisation(int orgId, int roleId, List<int> userIds)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                var parms = new
                {
                    orgId = orgId,
                    roleId = roleId,
                    userIds = userIds
                };
                // An empty userIds list produces an IN with no elements, as Dapper expands it.
                return _conn.Query<UserOrganisationDBO>(@"SELECT uo.user_id as UserId,
                                        uo.role_id as Role
                                        FROM user_organisation as uo
                                        WHERE uo.role_id = @roleId and uo.organisation_id=@orgId and uo.is_active=1 and uo.user_id NOT IN @userIds;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetUsersFromDivisionFieldStaff(int divisionId, int roleId)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                var parms = new
                {
                    divisionId = divisionId,
                    roleId = roleId
                };
                // Lists the user ids in the division with the given role. No DISTINCT is applied,
                // so duplicate rows give duplicate ids.
                return _conn.Query<int>(@"SELECT dfs.user_id as UserId
                                        FROM division_field_staff as dfs
                                        WHERE dfs.role_id = @roleId and dfs.division_id=@divisionId;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<EscalateDBO> GetAllEscalateMaster()
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();


                // Reads every escalate_master row for all divisions, one per stored notification
                // type, with no grouping or filter.
                return _conn.Query<EscalateDBO>(@"SELECT 
                                em.days_after_escalation as Days,
                                em.hrs_after_escalation as Hrs,
                                em.mins_after_escalation as Min,
                                em.division_id as DivisionId,
                                em.parent_uuid as ParentUuid
                                from escalate_master as em").ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<string> GetEmailEscalateUsersByParentUUID(string parentUuid)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ParentUuid = parentUuid,
                    EscalateNotificationType = EscalateNotificationType.email,
                };

                _isOpened = OpenConnection();

                // Each string returned is a whole user_id column value for the rule's email row,
                // which can be a list of ids.
                return _conn.Query<string>(@"SELECT 
                                 em.user_id as UserIds
                                 from escalate_master as em                
                                 where em.parent_uuid=@ParentUuid and em.notification_type = @EscalateNotificationType", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int DeleteEscalateMasterByID(List<int> ids)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ids = ids
                };
                _isOpened = OpenConnection();

                // Hard delete by escalate_master row id. The ids can come from
                // GetEscalateMasterIdsbyParentUUID.
                return _conn.Execute(@"DELETE FROM escalate_master where id IN @ids", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetEscalateMasterIdsbyParentUUID(string parentUuid)
        {
            bool _isOpened = false;
            try
            {
                // Only rows of the email notification type under this rule are returned.
                var parms = new
                {
                    ParentUuid = parentUuid,
                    EscalateNotificationType = EscalateNotificationType.email,
                };

                _isOpened = OpenConnection();

                return _conn.Query<int>(@"SELECT 
                                 em.id as Id
                                 from escalate_master as em                
                                 where em.parent_uuid=@ParentUuid and em.notification_type = @EscalateNotificationType", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int UpdateEscalateMasterForEmailDivision(string userIds, int id)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userIds = userIds,
                    id = id
                };

                _isOpened = OpenConnection();

                // This replaces the whole user_id value of one row. The caller supplies the
                // complete list.
                return _conn.Execute(@"UPDATE escalate_master as em
                                    SET em.user_id = @userIds
                                 where em.id=@id", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Takes escalate_master ids and returns ids of escalate_cron rows that point at them.
        /// </summary>
        public List<int> GetEscalatedCronByEscalateMasterId(List<int> emids)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    emIds = emids
                };

                _isOpened = OpenConnection();

                // Can be used to find the escalate_cron rows that DeleteEscalatedCronById removes
                // before or after their master rows are deleted.
                return _conn.Query<int>(@"SELECT 
                                 ec.id as Id
                                 from escalate_cron as ec                
                                 where ec.escalated_master_id IN @emIds", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int DeleteEscalatedCronById(List<int> ids)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ids = ids
                };
                _isOpened = OpenConnection();

                // Hard delete of escalate_cron rows by their own id, not by the master id they
                // point at.
                return _conn.Execute(@"DELETE FROM escalate_cron where id IN @ids", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Links each pair of site and division to the Tickets module in site_module_association,
        /// running one INSERT…SELECT per entry on a reused command.
        /// </summary>
        public int CreateIncidentTypeLocations(List<IncidentTypesLocationsDBO> incidentTypeLocations)
        {
            bool _isOpened = false;
            MySqlCommand cmd = null;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();
                cmd = new MySqlCommand();
                // The INSERT…SELECT takes the organisation id from the division row. If the
                // IncidentTypeId has no matching division, nothing is inserted for that entry.
                cmd.CommandText = @"
                        INSERT INTO site_module_association
                          (organisation_id, site_id, module_id, module_type_id, status, created_on)
                        SELECT
                            d.organisation_id,
                            @IncidentLocationId,
                            (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                            @IncidentTypeId,
                            @Status,
                            @CreatedOn
                        FROM organisation_divisions d
                        WHERE d.id = @IncidentTypeId;";
                for (int j = 0; j < incidentTypeLocations.Count; j++)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("IncidentLocationId", incidentTypeLocations[j].IncidentLocationId);
                    // The same division id fills module_type_id and selects the
                    // organisation_divisions row whose organisation_id is copied in.
                    cmd.Parameters.AddWithValue("IncidentTypeId", incidentTypeLocations[j].IncidentTypeId);
                    cmd.Parameters.AddWithValue("ModuleName", "Tickets");
                    cmd.Parameters.AddWithValue("Status", RecordStatus.Active);
                    // Each row is stamped separately, so created_on can differ slightly between
                    // entries.
                    cmd.Parameters.AddWithValue("CreatedOn", DateTime.UtcNow);
                    cmd.Connection = _conn;
                    // Example: three entries, one of which names a missing division, return 2,
                    // because that INSERT…SELECT inserts no row.
                    i = i + cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        public async Task<List<int>> GetAllIncidentTypeLocations(int incidentTypeId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    incidentTypeId = incidentTypeId,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };

                // Rows are filtered by the category, the Tickets module and active association
                // status. Inactive associations are excluded.
                _isOpened = OpenConnection();

                // incident_locations is left-joined, so site ids are returned even when the
                // location row is inactive or missing.
                return (await _conn.QueryAsync<int>(@"Select sma.site_id 
                                 from site_module_association sma
                                 LEFT join incident_locations il on sma.site_id=il.id AND
                                    il.status = @Status AND il.is_active = @Status
                                 where sma.module_type_id = @incidentTypeId
                                   and sma.module_id = (SELECT id FROM mimeto_modules 
                                        WHERE name = @ModuleName LIMIT 1)
                                   and sma.status = @Status;",
                    parms)).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int DeleteIncidentTypeLocations(int incidentTypeId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    incidentTypeId = incidentTypeId,
                    ModuleName = "Tickets"
                };

                _isOpened = OpenConnection();
                // Removes every Tickets association for the category, active or not.
                return _conn.Execute(@"DELETE FROM site_module_association
                                 WHERE module_type_id=@incidentTypeId
                                   AND module_id = (SELECT id FROM mimeto_modules 
                                 WHERE name = @ModuleName LIMIT 1)",
                                    parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int CreateDefaultChecklist(CheckListDBO checkList)
        {
            bool _isOpened = false;
            try
            {
                _isOpened = OpenConnection();
                // Status is taken from the DBO here, unlike CreateCheckList. options is not
                // written. Returns the new checklist id via LAST_INSERT_ID.
                return _conn.ExecuteScalar<int>(@"INSERT INTO checklists(division_id,question,display_order,
                                    status,is_mandatory,question_type,checklist_type,multi_select)
                                        VALUES(@DivisionId,@Question,@DisplayOrder,@Status,
                                        @IsMandatory,@QuestionType,@CheckListType,@MultiSelect);
                                        SELECT LAST_INSERT_ID();", checkList);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public void CreateDefaultIncidentTypeLocations(IncidentTypesLocationsDBO incidentTypesLocations)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    IncidentTypeId = incidentTypesLocations.IncidentTypeId,
                    IncidentLocationId = incidentTypesLocations.IncidentLocationId,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active,
                    CreatedOn = DateTime.UtcNow
                };

                _isOpened = OpenConnection();
                // Uses the same INSERT…SELECT as CreateIncidentTypeLocations, but for a single
                // association.
                _conn.ExecuteScalar(@"
                    INSERT INTO site_module_association
                        (organisation_id, site_id, module_id, module_type_id, status, created_on)
                    SELECT
                        d.organisation_id,
                        @IncidentLocationId,
                        (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1),
                        @IncidentTypeId,
                        @Status,
                        @CreatedOn
                    FROM organisation_divisions d
                    WHERE d.id = @IncidentTypeId;",
                parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int GetCountOfChecklist(int incidentTypeId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    incidentTypeId = incidentTypeId
                };
                _isOpened = OpenConnection();
                // Counts active checklists of every type. GetCheckListCountByDivisionId counts
                // only one checklist_type.
                return _conn.Query<int>(@"SELECT COUNT(*) FROM checklists 
                        WHERE division_id = @incidentTypeId AND status = 1", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        public List<UserAccessDivisionDBO> GetDivisionsBySiteId(int siteId, int orgId)
        {
            bool _isOpened = false;
            try
            {
                // A local 1 is used instead of RecordStatus.Active, for the association, location
                // status and is_active checks alike. Division status is not checked.
                int status = 1;
                var parms = new
                {
                    siteId = siteId,
                    orgId = orgId,
                    status = status,
                    ModuleName = "Tickets"
                };
                _isOpened = OpenConnection();
                // The WHERE conditions on il turn the left join into an inner one. Only active
                // locations in the organisation match.
                return _conn.Query<UserAccessDivisionDBO>(@"
                    SELECT od.id AS DivisionId,
                        od.division_name AS DivisionName, 
                        od.organisation_id AS OrganisationId
                    FROM organisation_divisions AS od 
                    INNER JOIN site_module_association AS sma ON od.id = sma.module_type_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.organisation_id = od.organisation_id
                        AND sma.status = @status
                    LEFT JOIN incident_locations AS il ON sma.site_id = il.id AND 
                        il.status = @status AND il.is_active = @status
                    WHERE sma.site_id = @siteId AND il.organisation_id = @orgId 
                        AND il.status = @status;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<IncidentSitesDBO> GetIncidentSites(int orgId, int? userId)
        {
            bool _isOpened = false;
            try
            {

                StringBuilder q = new StringBuilder();
                // ST_AsText returns the geofence and center geometries as text for GeoFenceText
                // and CenterText.
                q.Append(@"Select 
                                 l.id as Id,
                                 l.location_name as LocationName,
                                 l.organisation_id as OrganisationId,
                                 l.location_address as LocationAddress,
                                 l.latitude as Latitude,
                                 l.longitude as Longitude,
                                 ST_AsText(l.geo_fence) as GeoFenceText,
                                 ST_AsText(l.center) as CenterText,
                                 l.zoom_level as ZoomLevel,
                                 l.permit_all_users as AllowSiteAllUsers
                                 from incident_locations as l
                                 join incident_sites il on il.incident_location_id = l.id
                                 where organisation_id = @OrgId AND l.status = @Status AND l.is_active = @Status");

                // A null or non-positive userId leaves out the user filter. The join to
                // incident_sites can repeat a location once per linked user.
                if (userId > 0)
                {
                    q.Append(" and il.user_id = @UserId ");
                }

                q.Append(" order by l.location_name asc ");

                // UserId is always passed, even when the SQL has no user filter that uses it.
                var parms = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };

                _isOpened = OpenConnection();
                return _conn.Query<IncidentSitesDBO>(q.ToString(), parms).ToList();

            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// No status filter is applied, so inactive categories are included.
        /// </summary>
        public List<DivisionDBO> GetTicketCategoryNamesByOrgId(int orgId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    OrgId = orgId
                };

                _isOpened = OpenConnection();
                // Only Id, DivisionName and ShortCode are filled in, and no ordering is applied.
                return _conn.Query<DivisionDBO>(@"SELECT id AS Id, 
                                        division_name AS DivisionName, 
                                        short_code AS ShortCode
                                FROM organisation_divisions
                                WHERE organisation_id = @OrgId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// True when a row was updated, and false for an unknown id.
        /// </summary>
        public bool UpdateTicketCategoryShortCode(int categoryId, string shortCode)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    ShortCode = shortCode,
                    ModifiedOn = DateTime.UtcNow,
                    CategoryId = categoryId
                };

                _isOpened = OpenConnection();

                // There is no organisation filter, and no check in this method that the code is
                // unique. modified_at is stamped on every successful update.
                return _conn.Execute(@"UPDATE organisation_divisions 
                                 SET short_code = @ShortCode, 
                                     modified_at = @ModifiedOn 
                                 WHERE id = @CategoryId", parms) > 0;
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns null when there is no row with this role for the user and category.
        /// </summary>
        public UserDivisionDBO GetUserDivisionFieldstaffDetailsByCategoryIdUserId(int userId, int categoryId)
        {
            bool _isOpened = false;
            try
            {
                // RoleId is fixed at the literal 1 here rather than a Role enum member, and the
                // query returns the first matching row.
                var parms = new
                {
                    CategoryId = categoryId,
                    UserId = userId,
                    RoleId = 1
                };

                _isOpened = OpenConnection();

                return _conn.Query<UserDivisionDBO>(@"
                                SELECT id AS Id,
                                    division_id AS DivisionId,
                                    user_id AS UserId,
                                    role_id AS RoleId
                                FROM division_field_staff
                                WHERE division_id = @CategoryId
                                AND user_id = @UserId
                                AND role_id = @RoleId;", parms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Uses the same association and site rules as GetAllDivisionsData, but returns only the id
        /// and name as CategoryId and CategoryName.
        /// </summary>
        public List<CategoryDropDownDTO> GetCategoryDropdownList(int orgId, List<int> siteIds = null)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder q = new StringBuilder(@"
                    SELECT d.id AS CategoryId, 
                    d.division_name AS CategoryName
                    FROM organisation_divisions AS d
                    JOIN site_module_association AS sma ON sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.organisation_id = @OrgId AND d.status = @Status");

                if (siteIds != null && siteIds.Count > 0)
                {
                    q.Append(" AND (sma.site_id IN @SiteIds OR sma.site_id = -1) ");
                }

                q.Append(" GROUP BY d.id ORDER BY d.division_name ASC;");

                var parms = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    Status = (int)RecordStatus.Active,
                    ModuleName = "Tickets"
                };

                _isOpened = OpenConnection();
                return _conn.Query<CategoryDropDownDTO>(q.ToString(), parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public async Task<List<DivisionDBO>> GetAllDivisionsList(int orgId, List<int> divisionIds = null, List<int> siteIds = null, int? userId = null, int? mimetoModuleId = null)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder(@"
                    SELECT d.id as Id, 
                        d.division_name as DivisionName,
                        d.created_at as CreatedOn,
                        d.modified_at as ModifiedOn,
                        d.anonymous_reporting as AnonymousReporting,
                        d.assets_enabled as AssetsEnabled,
                        d.users_enabled as UsersEnabled,
                        d.media_enabled as MediaEnabled,
                        d.permit_all_app_users as PermitAllAppUsers,
                        d.permit_all_field_staff as PermitAllFieldStaff
                    FROM organisation_divisions as d   
                    JOIN site_module_association as sma on sma.module_type_id = d.id
                        AND sma.organisation_id = d.organisation_id
                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND sma.status = @Status
                    WHERE d.organisation_id=@orgId and d.status=@Status ");

                if (divisionIds != null && divisionIds.Count > 0)
                {
                    query.Append(" and d.id IN @divisionIds ");
                }
                if (siteIds != null && siteIds.Count > 0)
                {
                    query.Append(" AND (sma.site_id IN @siteIds OR sma.site_id = -1)");
                }

                // Access clauses are appended only when both userId and mimetoModuleId are positive.
                // The site-association clause is added only when no site filter was given.
                if (userId.HasValue && userId.Value > 0 && mimetoModuleId.HasValue && mimetoModuleId.Value > 0)
                {
                    // Both helpers are given placeholder names to embed, and the values come from
                    // parms below. Any placeholder they emit must have a matching property there,
                    // or the query fails.
                    query.Append(DAL.Helpers.UserAccessSqlHelper.BuildModuleTypeAccessClause("d.id", "@MimetoModuleId", "@Status", "@orgId"));

                    if (siteIds == null || !siteIds.Any())
                    {
                        query.Append(DAL.Helpers.UserAccessSqlHelper.BuildSiteAssociationExistsClause("d.id", "@MimetoModuleId", "@Status", "@orgId"));
                    }
                }

                // Grouping is appended after the access clauses, so those clauses stay inside the
                // WHERE part.
                query.Append(" group by d.id order by d.division_name asc ");
                var parms = new
                {
                    orgId = orgId,
                    divisionIds = divisionIds,
                    siteIds = siteIds,
                    userId = userId,
                    MimetoModuleId = mimetoModuleId,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };
                _isOpened = OpenConnection();
                return (await _conn.QueryAsync<DivisionDBO>(query.ToString(), parms).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> FilterCategoryBySiteIdsAndCategoryIds(List<int> siteIds, List<int> categoryIds)
        {
            bool _isOpened = false;
            try
            {

                // Returns an empty list without querying if either list is null or empty.
                if (siteIds == null || !siteIds.Any() || categoryIds == null || !categoryIds.Any())
                {
                    return new List<int>();
                }

                var parms = new
                {
                    SiteIds = siteIds,
                    CategoryIds = categoryIds,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };

                _isOpened = OpenConnection();
                // There is no DISTINCT, so a category linked to several of the requested sites
                // appears once per link. Organisation is not filtered.
                return _conn.Query<int>(@"SELECT 
                                    module_type_id 
                                FROM site_module_association 
                                WHERE module_id = (SELECT id FROM mimeto_modules 
                                    WHERE name = @ModuleName LIMIT 1)
                                  AND site_id IN @SiteIds AND 
                                      module_type_id IN @CategoryIds
                                  AND status = @Status;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetUserDivisionIdsForUserId(int userId, List<int> categoryIds)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    userId = userId,
                    roleId = 1,
                    categoryIds = categoryIds
                };

                _isOpened = OpenConnection();
                // Returns which of categoryIds the user holds role 1 in. Ids the user has no row
                // for are absent from the result.
                return _conn.Query<int>(@"
                                SELECT division_id
                                FROM division_field_staff
                                WHERE user_id = @UserId
                                  AND role_id = @RoleId
                                  AND division_id IN @CategoryIds;", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int CreateDivisionFieldStaffForUserIdAndDivisionIds(int userId, List<int> divisionIds, int roleId)
        {
            // An empty or null list returns 0 before OpenConnection, and no finally block is
            // entered.
            if (divisionIds == null || divisionIds.Count == 0)
            {
                return 0;
            }

            bool _isOpened = false;
            int i = 0;
            try
            {
                _isOpened = OpenConnection();

                // Bulk insert using parameterized query to prevent SQL injection
                var valuesList = new List<string>();
                var parameters = new Dapper.DynamicParameters();

                for (int idx = 0; idx < divisionIds.Count; idx++)
                {
                    // Example: divisionIds [3, 9] give VALUES (@DivisionId0, @UserId,
                    // @RoleId),(@DivisionId1, @UserId, @RoleId), with DivisionId0 = 3 and
                    // DivisionId1 = 9.
                    valuesList.Add($"(@DivisionId{idx}, @UserId, @RoleId)");
                    parameters.Add($"DivisionId{idx}", divisionIds[idx]);
                }
                parameters.Add("UserId", userId);
                parameters.Add("RoleId", roleId);

                string q = @"
                                INSERT INTO division_field_staff (division_id, user_id, role_id)
                                VALUES " + string.Join(",", valuesList) + ";";

                // Execute returns the number of rows inserted.
                i = _conn.Execute(q, parameters);
            }
            finally
            {
                CloseConnection(_isOpened);
            }

            return i;
        }

        /// <summary>
        /// Returns the matching active site names joined by ", ". A null or empty list returns an
        /// empty string without querying.
        /// </summary>
        public string GetSiteNamesAsString(int orgId, List<int> siteIds)
        {
            bool _isOpened = false;
            try
            {
                if (siteIds == null || !siteIds.Any())
                {
                    return string.Empty;
                }

                var parms = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    Status = RecordStatus.Active
                };

                _isOpened = OpenConnection();
                // Names come back in database order, not in siteIds order. Inactive sites and ids
                // from another organisation are dropped without notice.
                var siteNames = _conn.Query<string>(@"SELECT location_name 
              FROM incident_locations 
              WHERE organisation_id = @OrgId 
              AND id IN @SiteIds 
              AND status = @Status 
              AND is_active = @Status", parms);

                // Example: names "North" and "Depot" give "North, Depot". No match at all gives an
                // empty string.
                return string.Join(", ", siteNames);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns the names joined by ", ". A null or empty list returns an empty string.
        /// </summary>
        public string GetAssetTypeNamesAsString(List<int> assetTypeIds)
        {
            bool _isOpened = false;
            try
            {
                if (assetTypeIds == null || !assetTypeIds.Any())
                {
                    return string.Empty;
                }

                var parms = new
                {
                    AssetTypeIds = assetTypeIds
                };

                _isOpened = OpenConnection();
                // No organisation or default filter is applied, so every listed id that exists is
                // named, in database order.
                var assetTypeNames = _conn.Query<string>(@"SELECT asset_type 
              FROM asset_types 
              WHERE id IN @AssetTypeIds", parms);

                return string.Join(", ", assetTypeNames);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetSiteIdsByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = divisionId,
                    ModuleName = "Tickets",
                    Status = RecordStatus.Active
                };

                _isOpened = OpenConnection();
                // Returns the site ids of active Tickets associations only. A stored site_id of -1
                // is returned like any other value.
                return _conn.Query<int>(@"SELECT site_id 
                      FROM site_module_association 
                      WHERE module_type_id = @DivisionId
                        AND module_id = (SELECT id FROM mimeto_modules 
                            WHERE name = @ModuleName LIMIT 1)
                        AND status = @Status", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public List<int> GetAssetTypeIdsByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = divisionId
                };

                _isOpened = OpenConnection();
                // Reads division_asset directly, without the division join or ordering that
                // GetAssetTypeIdByDivisionId uses.
                return _conn.Query<int>(@"SELECT asset_type_id 
              FROM division_asset 
              WHERE division_id = @DivisionId", parms).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int GetCheckListCountByDivisionId(int divisionId, CheckListType checkListType)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = divisionId,
                    CheckListType = (int)checkListType,
                    Status = RecordStatus.Active
                };

                _isOpened = OpenConnection();
                // The enum is cast to int to compare with checklist_type, and only active
                // checklists are counted.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(*) 
              FROM checklists 
              WHERE division_id = @DivisionId 
              AND checklist_type = @CheckListType 
              AND status = @Status", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int GetEscalateConfigCountByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = divisionId
                };

                _isOpened = OpenConnection();
                // Counts distinct rules, not rows. A rule with three notification types counts
                // once.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(DISTINCT parent_uuid) 
              FROM escalate_master 
              WHERE division_id = @DivisionId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public int GetFieldStaffCountByDivisionId(int divisionId)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    DivisionId = divisionId,
                    RoleId = (int)Role.FieldStaff
                };

                _isOpened = OpenConnection();
                // Counts rows, so duplicate rows for one user in the division count more than
                // once.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(*) 
              FROM division_field_staff 
              WHERE division_id = @DivisionId 
              AND role_id = @RoleId", parms);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// EntityType is stored as the enum's name, and Status as its integer value.
        /// </summary>
        public async Task InsertDivisionHistory(DivisionHistoryDbo history)
        {
            bool _isOpened = false;
            try
            {
                var parms = new
                {
                    EntityId = history.EntityId,
                    EntityType = history.EntityType.ToString(),
                    Comments = history.Comments,
                    CreatedOn = history.CreatedOn,
                    CommentedBy = history.CommentedBy,
                    Status = (int)history.Status
                };

                _isOpened = OpenConnection();
                await _conn.ExecuteAsync(@"INSERT INTO division_history 
              (entity_id, entity_type, comments, created_on, commented_by, status) 
              VALUES 
              (@EntityId, @EntityType, @Comments, @CreatedOn, @CommentedBy, @Status)", parms).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        public async Task<DivisionHistoryResultDto> GetDivisionHistoryByEntityIdAndType(int entityId, DivisionEntityType entityType)
        {
            bool _isOpened = false;
            try
            {
                // EntityType must be matched by name, the same way InsertDivisionHistory stores
                // it.
                var parms = new
                {
                    EntityId = entityId,
                    EntityType = entityType.ToString(),
                    Status = (int)RecordStatus.Active
                };

                _isOpened = OpenConnection();
                // The count and the list are two separate queries. The list's inner join drops
                // entries whose author is missing or inactive, so RecordCount can exceed the
                // number of items in HistoryList.
                var recordCount = await _conn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) 
              FROM division_history 
              WHERE entity_id = @EntityId 
              AND entity_type = @EntityType 
              AND status = @Status", parms).ConfigureAwait(false);
                // The list is ordered newest first by created_on, and CommentedByName and
                // CreatedByPicture come from the author's user row.
                var res = await _conn.QueryAsync<DivisionHistoryDbo>(@"SELECT 
                    h.id AS Id,
                    h.entity_id AS EntityId,
                    h.entity_type AS EntityType,
                    h.comments AS Comments,
                    h.created_on AS CreatedOn,
                    h.commented_by AS CommentedBy,
                    u.display_name AS CommentedByName,
                    u.photo AS CreatedByPicture,
                    h.status AS Status
                  FROM division_history AS h
                  INNER JOIN users AS u ON u.id = h.commented_by AND u.status = @Status
                  WHERE h.entity_id = @EntityId 
                  AND h.entity_type = @EntityType 
                  AND h.status = @Status
                  ORDER BY h.created_on DESC", parms).ConfigureAwait(false);

                // The count and the list are read separately, so a note added between the two
                // queries can make them differ.
                return new DivisionHistoryResultDto()
                {
                    RecordCount = recordCount,
                    HistoryList = res.ToList()
                };
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

    }
}

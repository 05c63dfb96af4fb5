/*
 * Reads and soft-deletes rows of the asset_iot_devices table, which links assets to IoT devices by
 * organisation, device type and device id, using Dapper over a MySQL connection. Every method
 * follows the same pattern: build the parameters, open the connection through the base class, run
 * one SQL statement or batch, then call CloseConnection in a finally block with the flag that
 * OpenConnection returned. Reads mostly filter on RecordStatus.Active. The delete methods never
 * remove rows; they set status to 0 and stamp modified_on with UTC time. Several results are
 * folded into dictionaries keyed by device id or device type, keeping one entry per key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Uses _conn and the OpenConnection/CloseConnection pair from BaseRepo, and can be built from
    /// either an existing MySqlConnection or a connection string.
    /// </summary>
    public class IotDevicesRepo : BaseRepo
    {

        /// <summary>
        /// Maps the sort aliases a caller may send to fixed SQL column expressions, compared
        /// case-insensitively. Column names cannot be bound as parameters, so
        /// GetAssetsAssociatedToIotDeviceType writes only these mapped expressions into ORDER BY
        /// and silently drops any alias that is not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> SortColumnMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AssetUid", "a.unique_asset_id" },
            { "AssetName", "a.name" },
            { "AssetId", "aid.asset_id" },
            { "DeviceTypeId", "aid.device_type" },
            { "CreatedOn", "a.created" }
        };

        public IotDevicesRepo(MySqlConnection conn) : base(conn) { }
        public IotDevicesRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Counts, for each requested device type, how many distinct assets in the organisation
        /// have an active mapping of that type. DISTINCT collapses repeated (asset, type) pairs,
        /// and grouping by type then counts assets; for example, rows (7,2),(7,2),(8,2),(9,5) yield
        /// {2:2, 5:1}. Types with no active mapping are absent from the result rather than mapped
        /// to 0.
        /// </summary>
        public Dictionary<int, int> GetNumberOfAssetMappingsByOrgIdAndDeviceTypeId(int orgId, List<int> deviceTypeIds)
        {
            // Starts false, so if anything throws before OpenConnection returns, the finally block
            // passes false to CloseConnection.
            bool connOpenedLocally = false;

            try
            {
                // Dapper expands the deviceTypeIds list into the values of the IN clause in the
                // query.
                var param = new
                {
                    orgId,
                    deviceTypeIds,
                    status = RecordStatus.Active
                };

                connOpenedLocally = OpenConnection();
                const string SQL_QUERY = @"
                    SELECT DISTINCT
                        aid.asset_id AS AssetId,
                        aid.device_type AS DeviceType
                    FROM
                        asset_iot_devices AS aid
                    WHERE
                        aid.organisation_id = @orgId AND aid.device_type IN @deviceTypeIds AND aid.status = @status";

                // Rows come back as dynamic objects, so each column is cast to int before grouping
                // by device type.
                return _conn.Query(SQL_QUERY, param).Select(x => new { AssetId = (int)x.AssetId, DeviceType = (int)x.DeviceType }).GroupBy(r => r.DeviceType).ToDictionary(g => g.Key, g => g.Count());
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Returns one page of active assets mapped to a device type in the organisation, and the
        /// total number of matches through recordCount. The SELECT and a following SELECT
        /// FOUND_ROWS() run as one batch. SQL_CALC_FOUND_ROWS makes FOUND_ROWS report how many rows
        /// matched before LIMIT, so the count covers all pages, not just this one.
        /// </summary>
        public List<IotAssetsResponseDTO> GetAssetsAssociatedToIotDeviceType(int orgId, int deviceTypeId, IotDeviceTypeAssetsFilter iotAssetFilter, out int recordCount)
        {
            bool connOpenedLocally = false;

            try
            {
                System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();

                sqlBuilder.Append(@"
                    SELECT SQL_CALC_FOUND_ROWS DISTINCT
                        a.unique_asset_id AS AssetUid,
                        a.name AS AssetName,
                        aid.asset_id AS AssetId,
                        aid.device_type AS DeviceTypeId,
                        a.created AS CreatedOn
                    FROM
                        asset_iot_devices AS aid
                    JOIN
                        assets AS a
                    ON
                        aid.asset_id = a.id
                    WHERE
                        aid.organisation_id = @OrgId AND
                        a.organisation_id = @OrgId AND
                        aid.device_type = @DeviceTypeId AND
                        aid.status = @Status AND
                        a.status = @Status");

                // A null or whitespace-only term adds no filter; otherwise the bound term is
                // matched as a substring anywhere in unique_asset_id.
                if (!string.IsNullOrWhiteSpace(iotAssetFilter.SearchTerm))
                {
                    sqlBuilder.Append(" AND a.unique_asset_id LIKE CONCAT('%', @SearchTerm, '%')");
                }

                // Sorting support
                if (iotAssetFilter.SortingColumn != null && iotAssetFilter.SortingOrder != null &&
                    iotAssetFilter.SortingColumn.Count == iotAssetFilter.SortingOrder.Count && iotAssetFilter.SortingColumn.Count > 0)
                {
                    // Custom sorting applies only when both lists exist, are non-empty and have
                    // equal length; otherwise the newest-created-first default below is used.
                    sqlBuilder.Append(" ORDER BY ");
                    var orderClauses = new List<string>();

                    for (int i = 0; i < iotAssetFilter.SortingColumn.Count; i++)
                    {
                        string sortAlias = iotAssetFilter.SortingColumn[i];
                        // Any order value other than "desc" in any letter case, including null,
                        // becomes ASC.
                        string direction = iotAssetFilter.SortingOrder[i]?.ToUpper() == "DESC" ? "DESC" : "ASC";
                        
                        // Example: columns ["assetname","Foo"] with orders ["desc","asc"] produce
                        // "a.name DESC", because the lookup ignores case and "Foo" is not mapped.
                        if (SortColumnMap.TryGetValue(sortAlias, out var actualColumn))
                        {
                            orderClauses.Add($"{actualColumn} {direction}");
                        }
                    }

                    if (orderClauses.Count > 0)
                    {
                        sqlBuilder.Append(string.Join(", ", orderClauses));
                    }
                    else
                    {
                        // Reached when every alias was unknown. ORDER BY has already been
                        // appended, so a column must follow it to keep the SQL valid.
                        sqlBuilder.Append(" a.created DESC ");
                    }
                }
                else
                {
                    sqlBuilder.Append(" ORDER BY a.created DESC ");
                }

                // Converts the 1-based page number into a row offset: page 3 with a limit of 20
                // gives offset 40, and MySQL's LIMIT 40, 20 then returns rows 41 to 60.
                int offset = (iotAssetFilter.PageNumber - 1) * iotAssetFilter.PageLimit;
                // The computed offset, not the page number, is what gets bound to @pageNumber in
                // the parameters below.
                sqlBuilder.Append(" Limit @pageNumber, @pageLimit;");
                sqlBuilder.Append(" SELECT FOUND_ROWS();");

                var param = new
                {
                    OrgId = orgId,
                    DeviceTypeId = deviceTypeId,
                    Status = RecordStatus.Active,
                    SearchTerm = iotAssetFilter.SearchTerm,
                    pageNumber = offset,
                    pageLimit = iotAssetFilter.PageLimit
                };

                connOpenedLocally = OpenConnection();

                var multi = _conn.QueryMultiple(sqlBuilder.ToString(), param);
                // Result sets must be read in the order the statements appear: first the asset
                // rows, then the single FOUND_ROWS value.
                var results = multi.Read<IotAssetsResponseDTO>().ToList();
                recordCount = multi.Read<int>().Single();

                return results;
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }


        /// <summary>
        /// Returns the first active asset linked to the given device id, joined with its active
        /// asset type, or the type's default value when nothing matches. The query has no ORDER BY,
        /// so if several rows match, which one comes first is up to the database.
        /// </summary>
        public IotDeviceAssetsResponseDTO GetAssetAssociatedToDeviceId(int orgId, int deviceId)
        {
            bool connOpenedLocally = false;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    deviceId = deviceId,
                    Status = RecordStatus.Active
                };

                connOpenedLocally = OpenConnection();
                return _conn.Query<IotDeviceAssetsResponseDTO>(@"
                    SELECT
                        aid.asset_id AS AssetId,
                        a.unique_asset_id AS AssetUid,
                        a.name AS AssetName,
                        at.asset_type AS AssetType,
                        a.created AS CreatedOn
                    FROM
                        asset_iot_devices AS aid
                    JOIN
                        assets AS a
                    ON
                        aid.asset_id = a.id
                    JOIN
                        asset_types AS at
                    ON
                        a.asset_type_id = at.id
                    WHERE
                        aid.organisation_id = @OrgId AND
                        a.organisation_id = @OrgId AND
                        aid.device_id = @deviceId AND
                        aid.status = @Status AND
                        aid.status = @Status AND
                        a.status = @Status AND
                        at.status = @Status",
                    param)
                    .FirstOrDefault();
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }


        /// <summary>
        /// Returns active mappings keyed by device id. A null or non-positive deviceTypeId or
        /// assetId adds no filter, because a lifted comparison with null is false. With neither one
        /// given, every active mapping in the organisation is returned.
        /// </summary>
        public Dictionary<int, IotDeviceAssetsMappingDTO> GetDeviceAssetMappingByAssetId(int orgId, int? deviceTypeId = null, int? assetId = null)
        {
            bool connOpenedLocally = false;

            try
            {
                System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();

                sqlBuilder.Append(@"
                    SELECT
                        a.unique_asset_id AS AssetUid,
                        a.name AS AssetName,
                        aid.asset_id AS AssetId,
                        aid.device_type AS DeviceTypeId,
                        aid.device_id AS DeviceId
                    FROM
                        asset_iot_devices AS aid
                    JOIN
                        assets AS a
                    ON
                        aid.asset_id = a.id
                    WHERE
                        aid.organisation_id = @OrgId AND
                        a.organisation_id = @OrgId AND
                        aid.status = @Status AND
                        a.status = @Status");

                if (deviceTypeId > 0) 
                {
                    sqlBuilder.Append(" AND aid.device_type = @DeviceTypeId");
                }

                if (assetId > 0)
                {
                    sqlBuilder.Append(" AND aid.asset_id = @AssetId");
                }

                var param = new
                {
                    OrgId = orgId,
                    DeviceTypeId = deviceTypeId,
                    Status = RecordStatus.Active,
                    AssetId = assetId
                };

                connOpenedLocally = OpenConnection();
                // A device linked to several assets appears only once. First keeps whichever row
                // the database returned first, since the query has no ORDER BY.
                return _conn.Query<IotDeviceAssetsMappingDTO>(sqlBuilder.ToString(), param)
                    .GroupBy(x => x.DeviceId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First()
                    );
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }


        /// <summary>
        /// Soft-deletes the device's mapping rows by setting status to 0, and returns the number of
        /// rows MySQL reports as affected. The WHERE clause tests only device_id, so rows from any
        /// organisation, and rows that are already inactive, are updated too.
        /// </summary>
        public int DeleteAssetDeviceMappingByDeviceId(int deviceId)
        {
            bool connOpenedLocally = false;

            try
            {
                connOpenedLocally = OpenConnection();
                var param = new
                {
                    DeviceId = deviceId,
                    ModifiedOn = DateTime.UtcNow
                };

                const string SQL_QUERY = @"UPDATE asset_iot_devices
                                    SET status = 0, modified_on = @ModifiedOn
                                    WHERE device_id = @DeviceId";

                return _conn.Execute(SQL_QUERY, param);
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }


        /// <summary>
        /// Lists the device ids from every active mapping in the organisation. There is no
        /// DISTINCT, so a device mapped to two assets appears twice.
        /// </summary>
        public List<int> GetDeviceIdsByOrganisationId(int orgId)
        {
            bool connOpenedLocally = false;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                connOpenedLocally = OpenConnection();
                return _conn.Query<int>(@"
                    SELECT
                        aid.device_id AS DeviceId
                    FROM
                        asset_iot_devices AS aid
                    WHERE
                        aid.organisation_id = @OrgId AND
                        aid.status = @Status",
                    param)
                    .ToList();
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Lists the device ids of the asset's active mappings within the organisation, with
        /// duplicates kept if a device has several active rows.
        /// </summary>
        public List<int> GetDeviceIdsByAssetId(int orgId, int assetId)
        {
            bool connOpenedLocally = false;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    AssetId = assetId,
                    Status = RecordStatus.Active
                };

                connOpenedLocally = OpenConnection();
                return _conn.Query<int>(@"
                    SELECT
                        aid.device_id AS DeviceId
                    FROM
                        asset_iot_devices AS aid
                    WHERE
                        aid.organisation_id = @OrgId AND
                        aid.asset_id = @AssetId AND
                        aid.status = @Status",
                    param)
                    .ToList();
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Returns the stored device_snapshot JSON of each active mapping of the asset,
        /// deserialised into the DTO and keyed by device id. If a device has several active rows
        /// for this asset, the first row read wins.
        /// </summary>
        public Dictionary<int, AssociateMapMyIndiaIotDeviceInitialValueDTO> GetDeviceIdsAndSnapshotsByAssetId(int orgId, int assetId)
        {
            bool connOpenedLocally = false;

            try
            {
                var param = new
                {
                    OrgId = orgId,
                    AssetId = assetId,
                    Status = RecordStatus.Active
                };

                connOpenedLocally = OpenConnection();
                // Each snapshot string is deserialised with Json.NET before grouping, so malformed
                // JSON in any row makes the whole call throw.
                return _conn.Query(@"
                    SELECT
                        aid.device_id AS DeviceId,
                        aid.device_snapshot AS DeviceSnapshot
                    FROM
                        asset_iot_devices AS aid
                    WHERE
                        aid.organisation_id = @OrgId AND
                        aid.asset_id = @AssetId AND
                        aid.status = @Status",
                    param)
                    .Select(x => new
                    {
                        DeviceId = (int)x.DeviceId,
                        DeviceSnapshot = (AssociateMapMyIndiaIotDeviceInitialValueDTO)JsonConvert.DeserializeObject<AssociateMapMyIndiaIotDeviceInitialValueDTO>(x.DeviceSnapshot)
                    })
                    .GroupBy(r => r.DeviceId)
                    .ToDictionary(g => g.Key, g => g.FirstOrDefault().DeviceSnapshot);
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Soft-deletes all mappings of an asset within the organisation, whatever their current
        /// status, and returns the count of affected rows.
        /// </summary>
        public int DeleteAssetDeviceMappingByAssetId(int orgId, int assetId)
        {
            bool connOpenedLocally = false;

            try
            {
                connOpenedLocally = OpenConnection();
                var param = new
                {
                    AssetId = assetId,
                    OrgId = orgId,
                    ModifiedOn = DateTime.UtcNow
                };

                const string SQL_QUERY = @"UPDATE asset_iot_devices
                                    SET status = 0, modified_on = @ModifiedOn
                                    WHERE organisation_id = @OrgId AND asset_id = @AssetId";

                return _conn.Execute(SQL_QUERY, param);
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Returns the primary-key ids of active mappings that use any of the given devices, across
        /// all organisations, optionally ignoring one asset. A null or empty set returns null
        /// rather than an empty list, so callers must check for null; this also keeps an empty IN
        /// list out of the SQL.
        /// </summary>
        public List<int> GetMappingIdsByDeviceIds(HashSet<int> deviceIds, int? assetIdToExclude = null)
        {
            if (deviceIds == null || !deviceIds.Any())
            {
                return null;
            }
            
            bool connOpenedLocally = false;

            try
            {
                const string SQL_QUERY = @"
                    SELECT
                        aid.id AS id
                    FROM
                        asset_iot_devices AS aid
                    WHERE
                        aid.device_id IN @DeviceIds AND
                        aid.status = @Status";

                string sql = SQL_QUERY;

                // A null or non-positive value leaves every asset included; for example, 12 keeps
                // only mappings whose asset_id differs from 12.
                if (assetIdToExclude > 0) 
                {
                    sql += " AND aid.asset_id != @AssetId";
                }

                var param = new
                {
                    DeviceIds = deviceIds,
                    Status = RecordStatus.Active,
                    AssetId = assetIdToExclude
                };

                connOpenedLocally = OpenConnection();
                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Inserts one row per list element. When Dapper's Execute receives a list, it runs the
        /// statement once per item and binds parameters from that item's properties, so the
        /// AssetIotDevicesDBO property names must match the @ names in the SQL.
        /// </summary>
        public void InsertAssetDeviceMappings(List<AssetIotDevicesDBO> assetDeviceMappings)
        {
            bool connOpenedLocally = false;

            try
            {
                connOpenedLocally = OpenConnection();
                
                const string SQL_QUERY = @"INSERT INTO asset_iot_devices
                                    (asset_id, device_id, device_type, device_snapshot, created_on, modified_on, status, organisation_id)
                                VALUES
                                    (@AssetId, @DeviceId, @DeviceType, @DeviceSnapshot, @CreatedOn, @ModifiedOn, @Status, @OrganisationId);";

                _conn.Execute(SQL_QUERY, assetDeviceMappings);
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }

        /// <summary>
        /// Soft-deletes the asset's mappings to the listed devices within the organisation, and
        /// returns the count of affected rows. A null or empty list returns 0 without opening the
        /// connection.
        /// </summary>
        public int DeleteAssetDeviceMappingByAssetIdAndDeviceId(int orgId, int assetId, List<int> deviceIds)
        {
            if (deviceIds == null || !deviceIds.Any())
            {
                return 0;
            }

            bool connOpenedLocally = false;

            try
            {
                connOpenedLocally = OpenConnection();
                var param = new
                {
                    AssetId = assetId,
                    OrgId = orgId,
                    ModifiedOn = DateTime.UtcNow,
                    DeviceIds = deviceIds
                };

                // Dapper expands @DeviceIds into the IN list. Status is not checked, so matching
                // rows that are already inactive also get a new modified_on.
                const string SQL_QUERY = @"UPDATE asset_iot_devices
                                    SET status = 0, modified_on = @ModifiedOn
                                    WHERE organisation_id = @OrgId AND asset_id = @AssetId AND device_id IN @DeviceIds";

                return _conn.Execute(SQL_QUERY, param);
            }
            finally
            {
                CloseConnection(connOpenedLocally);
            }
        }
    }
}

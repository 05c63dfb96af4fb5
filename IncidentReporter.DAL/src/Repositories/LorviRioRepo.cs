/*
 * Stores per-organisation asset configuration rows in the telmevo_lorvirio table and merges them
 * with asset records that arrive as a list from the LorviRio API. Every public method follows one
 * pattern: open the connection through the base class, run parameterised Dapper statements, then
 * close it in a finally block. Reads and updates only consider rows whose status is
 * RecordStatus.Active, and removal is a status change rather than a row delete. The listing path
 * takes the API asset ids, queries matching rows with optional date, location and division
 * conditions, pairs them with the API records in memory, then applies the text search and the
 * multi-column sort.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public class LorviRioRepo : BaseRepo
    {
        /// <summary>
        /// Constructor of LorviRio Repository
        /// </summary>
        /// <param name="conn"></param>
        public LorviRioRepo(MySqlConnection conn) : base(conn)
        {

        }

        /// <summary>
        /// Constructor overload of LorviRio Repository
        /// </summary>
        /// <param name="connectionString">Connection String</param>
        public LorviRioRepo(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Insert Configure Asset details into TELMEVO database
        /// </summary>
        /// <param name="asset">Asset details</param>
        /// <returns>Boolean value if the configuration of asset is done or not</returns>
        public bool InsertAssetDetailsInTelmevo(LorviRioAssetDBO asset)
        {
            // Starts false so that if OpenConnection throws, the finally block still runs and gets
            // false; the flag it returns is handed to CloseConnection unchanged.
            bool connOpen = false;
            try
            {
                // No status column is written here, and nothing checks for an existing row with
                // the same asset and organisation before inserting.
                var query = @"INSERT INTO telmevo_lorvirio (asset_id, asset_uid, site_id, division_id, organisation_id)
                                VALUES (@AssetId, @AssetUid, @SiteId, @DivisionId, @OrganisationId);";

                var param = new
                {
                    AssetId = asset.AssetId,
                    AssetUid = asset.AssetUid,
                    SiteId = asset.SiteId,
                    DivisionId = asset.DivisionId,
                    OrganisationId = asset.OrganisationId
                };

                connOpen = OpenConnection();

                // Dapper's Execute returns the affected row count, so a single inserted row gives
                // 1 and the method returns true.
                return _conn.Execute(query, param) > 0;
            }
            finally
            {
                CloseConnection(connOpen);
            }
        }

        /// <summary>
        /// Update asset configuration settings
        /// </summary>
        /// <param name="assetId">Asset Number/Id</param>
        /// <param name="organisationId">Organisation Id</param>
        /// <param name="asset">Asset Body</param>
        /// <returns>Boolean value if update was successful or not</returns>
        public bool UpdateAssetDetailsInTelmevo(int assetId, int organisationId, LorviRioAssetDBO asset)
        {
            bool connOpen = false;

            try
            {
                connOpen = OpenConnection();

                // The pre-check counts only active rows for this asset and organisation, so an
                // asset that was soft-deleted is reported as not updatable (false) instead of
                // being revived.
                var chekQuery = @"SELECT COUNT(*) 
                                        FROM telmevo_lorvirio 
                                        WHERE asset_id = @AssetId and organisation_id = @OrganisationId and `status` = @Status;";

                var chekQueryParams = new
                {
                    AssetId = assetId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                var check = _conn.ExecuteScalar<int>(chekQuery, chekQueryParams) > 0;

                if (check)
                {
                    // asset_id and organisation_id come from the method arguments and are never
                    // changed; only uid, site and division are overwritten, and only on active
                    // rows.
                    var query = @"UPDATE telmevo_lorvirio
                                           SET asset_uid = @AssetUid, site_id = @SiteId, division_id = @DivisionId
                                           WHERE asset_id = @AssetId and organisation_id = @OrganisationId and `status` = @Status;";

                    var param = new
                    {
                        AssetId = assetId,
                        AssetUid = asset.AssetUid,
                        SiteId = asset.SiteId,
                        DivisionId = asset.DivisionId,
                        OrganisationId = organisationId,
                        Status = RecordStatus.Active
                    };

                    return _conn.Execute(query, param) > 0;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                CloseConnection(connOpen);
            }
        }

        /// <summary>
        /// Fetch asset details from TELMEVO database
        /// </summary>
        /// <param name="assetId">Asset Id/Number</param>
        /// <param name="organisationId">Organisation Id</param>
        /// <returns>Asset details</returns>
        public LorviRioAssetDBO GetAssetDetailsFromTelmevo(int assetId, int organisationId)
        {
            bool connOpen = false;

            try
            {
                // The query has no ORDER BY, so if several active rows share this asset and
                // organisation, which one FirstOrDefault returns is not fixed; no match yields
                // null.
                connOpen = OpenConnection();

                var query = @"SELECT 
                                    id AS Id,
                                    asset_id AS AssetId,
                                    asset_uid AS AssetUid,
                                    site_id AS SiteId,
                                    division_id AS DivisionId,
                                    organisation_id AS OrganisationId,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn
                                 FROM telmevo_lorvirio
                                 WHERE asset_id = @AssetId 
                                    AND organisation_id = @OrganisationId 
                                    AND `status` = @Status;";

                var param = new
                {
                    AssetId = assetId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                return _conn.Query<LorviRioAssetDBO>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connOpen);
            }
        }

        /// <summary>
        /// Fetches telmevo asset data for a list of api assets.(assets from LorviRio API)
        /// Assets on organisation level.
        /// </summary>
        /// <param name="apiAssets">List of assets obtained from LorviRio API.</param>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="filters">Search, filter and sorting options</param>
        /// <returns>List of asset details</returns>
        public List<LorviRioAssetResponse> GetAllAssetDetailsFromTelmevo(List<LorviRioApiResponse> apiAssets, int orgId, LorviRioAssetFilters filters)
        {
            // Must be set before the try so the finally block can read it even when the connection
            // never opened.
            bool connOpen = false;
            var assets = new List<LorviRioAssetResponse>();

            try
            {
                connOpen = OpenConnection();

                // FetchTelmevoAssets uses the connection opened just above and does not open one
                // itself, so it must stay inside this try block.
                var apiAssetIds = apiAssets.Select(a => a.Id).ToList();

                var telmevoAssets = FetchTelmevoAssets(apiAssetIds, orgId, filters);

                foreach (var telmevoAsset in telmevoAssets)
                {
                    // Pairing is by Id; rows without a matching API asset are dropped, and API
                    // assets without a row never appear. If the API list repeats an Id, only its
                    // first entry is used, while duplicate rows each produce a separate response.
                    var matchedApiAsset = apiAssets.FirstOrDefault(a => a.Id == telmevoAsset.AssetId);
                    if (matchedApiAsset != null)
                    {
                        // Location and division come from the database row joined to their name
                        // tables, while uid, metadata, model classes, status and credentials come
                        // from the API record, wrapped in single-item lists where the response
                        // type expects lists.
                        var enrichedAsset = new LorviRioAssetResponse
                        {
                            Id = matchedApiAsset.Id,
                            LocationId = new List<int> { telmevoAsset.SiteId },
                            LocationName = new List<string> { telmevoAsset.LocationName },
                            DivisionId = new List<int> { telmevoAsset.DivisionId },
                            DivisionName = new List<string> { telmevoAsset.DivisionName },
                            OrganisationId = orgId,
                            AssetUid = matchedApiAsset.AssetUid,
                            AssetMetadata = matchedApiAsset.AssetMetadata,
                            ModelClasses = matchedApiAsset.ModelClasses,
                            AssetStatus = matchedApiAsset.AssetStatus,
                            ConnectionCreds = matchedApiAsset.ConnectionCreds,
                            CreatedOn = telmevoAsset.CreatedOn,
                            ModifiedOn = telmevoAsset.ModifiedOn
                        };

                        assets.Add(enrichedAsset);
                    }
                }

                // Search runs in memory after the merge, because fields such as the metadata name
                // and asset status exist only in the API data. A null or blank term skips it.
                if (!string.IsNullOrWhiteSpace(filters?.SearchTerm))
                {
                    string term = filters.SearchTerm.ToLower();
                    assets = assets.Where(a => MatchesSearchTerm(a, term)).ToList();
                }

                // Sorting runs after the search so only surviving assets are ordered; with null
                // filters the list keeps query order.
                assets = ApplySorting(assets, filters);

                return assets;
            }
            finally
            {
                CloseConnection(connOpen);
            }
        }

        /// <summary>
        /// Returns the database (DB) column name that corresponds to a given logical/display column name (e.g., UI header or method alias).
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            // Each of the five known names maps to itself and any other input, including null,
            // yields an empty string; later matches would overwrite earlier ones, but the names
            // are distinct.
            string dbColumnName = string.Empty;
            if (sortColumn == "LocationName")
            {
                dbColumnName = "LocationName";
            }
            if (sortColumn == "DivisionName")
            {
                dbColumnName = "DivisionName";
            }
            if (sortColumn == "AssetUid")
            {
                dbColumnName = "AssetUid";
            }
            if (sortColumn == "CreatedOn")
            {
                dbColumnName = "CreatedOn";
            }
            if (sortColumn == "ModifiedOn")
            {
                dbColumnName = "ModifiedOn";
            }
            return dbColumnName;
        }

        /// <summary>
        /// Fetches assets from the TELMEVO database that match the given API asset IDs, organisation, and optional filter criteria.
        /// </summary>
        private List<LorviRioAssetDBO> FetchTelmevoAssets(List<int> apiAssetIds, int orgId, LorviRioAssetFilters filters)
        {
            var query = new StringBuilder();
            // Both joins are LEFT JOINs, so an asset whose site or division row is missing or not
            // active still comes back, with a null LocationName or DivisionName.
            query.Append(@"SELECT 
                                alratec.id AS Id,
                                alratec.asset_id AS AssetId,
                                alratec.asset_uid AS AssetUid,
                                alratec.site_id AS SiteId,
                                l.location_name AS LocationName,
                                alratec.division_id AS DivisionId,
                                od.division_name AS DivisionName,
                                alratec.organisation_id AS OrganisationId,
                                alratec.created_on AS CreatedOn,
                                alratec.modified_on AS ModifiedOn
                                FROM telmevo_lorvirio alratec
                                LEFT JOIN incident_locations l 
                                ON alratec.site_id = l.id AND l.status = @Status 
                                AND l.is_active = @Status
                                LEFT JOIN organisation_divisions od 
                                ON alratec.division_id = od.id AND od.status = @Status
                                WHERE alratec.asset_id IN @AssetIds 
                                AND alratec.organisation_id = @OrganisationId 
                                AND alratec.status = @Status");

            // Apply filters (if provided) - the lists are passed as Dapper parameters
            if (filters != null)
            {
                AppendFilterConditions(query, filters);
            }

            query.Append(";");

            // All filter parameters are always supplied; the SQL refers only to those whose
            // conditions were appended. Dapper expands each list bound to an IN clause into one
            // parameter per element.
            var parameters = new
            {
                AssetIds = apiAssetIds,
                OrganisationId = orgId,
                Status = RecordStatus.Active,
                StartDate = filters?.StartDate,
                EndDate = filters?.EndDate,
                SiteId = filters?.LocationId,
                DivisionId = filters?.DivisionId
            };

            return _conn.Query<LorviRioAssetDBO>(query.ToString(), parameters).ToList();
        }


        /// <summary>
        /// Appends SQL WHERE conditions based on the filters provided (date, location, division).
        /// </summary>
        private static void AppendFilterConditions(StringBuilder query, LorviRioAssetFilters filters)
        {
            if (filters.StartDate.HasValue)
            {
                // Both date bounds are inclusive on created_on; for example StartDate 1 March and
                // EndDate 31 March keep rows created at exactly those two instants.
                query.Append(" AND alratec.created_on >= @StartDate");
            }

            if (filters.EndDate.HasValue)
            {
                query.Append(" AND alratec.created_on <= @EndDate");
            }

            // A null or empty list adds no condition, so an empty selection means every location
            // rather than none.
            if (filters.LocationId != null && filters.LocationId.Any())
            {
                query.Append(" AND alratec.site_id IN @SiteId");
            }

            if (filters.DivisionId != null && filters.DivisionId.Any())
            {
                query.Append(" AND alratec.division_id IN @DivisionId");
            }
        }




        // helper: case-insensitive contains (culture-independent)
        private static bool HasText(string value, string term)
        {
            // A null or empty value never matches. The term is expected to be lowercase already,
            // since only the value is lowered here.
            return !string.IsNullOrEmpty(value) && value.ToLowerInvariant().Contains(term);
        }

        private static bool HasAnyText(IEnumerable<string> values, string term)
        {
            // A null collection counts as no match; null or empty entries inside it are skipped
            // instead of throwing.
            if (values == null) return false;

            return values
                .Where(v => !string.IsNullOrEmpty(v))
                .Any(v => v.ToLowerInvariant().Contains(term));
        }

        private static bool MatchesSearchTerm(LorviRioAssetResponse asset, string term)
        {
            if (asset == null || string.IsNullOrEmpty(term)) return true;

            // The caller has already lowered the term with the current culture; lowering again
            // with the invariant culture makes the comparison match the invariant lowering applied
            // to each field.
            term = term.ToLowerInvariant();

            // Fields are checked in order and the first hit returns true; for example term "pump"
            // matches an asset whose metadata name is "Main Pump" even if no other field contains
            // it.
            if (HasText(asset.AssetUid, term)) return true;
            if (HasText(asset.AssetStatus, term)) return true;
            if (HasText(asset.AssetMetadata?.Name, term)) return true;
            if (HasAnyText(asset.DivisionName, term)) return true;
            if (HasAnyText(asset.LocationName, term)) return true;

            return false;
        }



        // Safe lookup table: property name (as passed from UI) -> key selector
        private static readonly Dictionary<string, Func<LorviRioAssetResponse, object>> SortSelectors =
            new Dictionary<string, Func<LorviRioAssetResponse, object>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Name", a => a.AssetMetadata?.Name },
                { "AssetStatus", a => a.AssetStatus },
                { "LocationName", a => a.LocationName?.FirstOrDefault() },
                { "DivisionName", a => a.DivisionName?.FirstOrDefault() },
                { "AssetUid", a => a.AssetUid },
                { "CreatedOn", a => a.CreatedOn },
                { "ModifiedOn", a => a.ModifiedOn }
            };

        private static List<LorviRioAssetResponse> ApplySorting(List<LorviRioAssetResponse> assets, LorviRioAssetFilters filters)
        {
            // Null filters return the list untouched, without even the default newest-first
            // ordering applied below.
            if (assets == null || filters == null) return assets;

            // Missing columns or missing orders fall back to CreatedOn descending, so the most
            // recently created asset comes first.
            if (filters.SortingColumn == null || filters.SortingOrder == null || filters.SortingColumn.Count == 0)
            {
                // default: latest created first
                return assets.OrderByDescending(a => a.CreatedOn).ToList();
            }

            IOrderedEnumerable<LorviRioAssetResponse> ordered = null;

            // SortingOrder is read at the same index as SortingColumn, so the two lists are
            // expected to line up entry for entry. For example, columns
            // ["LocationName","CreatedOn"] with orders ["asc","desc"] give OrderBy first location
            // name, then ThenByDescending CreatedOn.
            for (int i = 0; i < filters.SortingColumn.Count; i++)
            {
                var column = filters.SortingColumn[i];
                var order = filters.SortingOrder[i];

                // The ordered sequence is threaded through each call, so the first recognised
                // column becomes the primary key and later ones only break ties.
                ordered = ApplySingleSort(ordered, assets, column, order);
            }

            // if ApplySingleSort never returned an ordered enumerable (e.g. invalid column), return the unsorted list
            return ordered != null ? ordered.ToList() : assets;
        }

        private static IOrderedEnumerable<LorviRioAssetResponse> ApplySingleSort(IOrderedEnumerable<LorviRioAssetResponse> ordered, List<LorviRioAssetResponse> assets, string column, string order)
        {
            // look up safe selector
            Func<LorviRioAssetResponse, object> keySelector = GetSortKeySelector(column);
            // Returning the incoming sequence unchanged means an unknown column is skipped; if the
            // first column is unknown, the next recognised one becomes the primary sort.
            if (keySelector == null) return ordered; // unknown/unsupported column -> skip

            // Only "asc" in any letter case sorts ascending; any other order string, such as
            // "desc" or "down", sorts descending.
            bool asc = order.Equals("asc", StringComparison.OrdinalIgnoreCase);

            if (ordered == null)
            {
                // With no earlier key this starts a new ordering from the raw list; afterwards
                // ThenBy is used so earlier keys keep precedence.
                return asc ? assets.OrderBy(keySelector) : assets.OrderByDescending(keySelector);
            }
            else
            {
                return asc ? ordered.ThenBy(keySelector) : ordered.ThenByDescending(keySelector);
            }
        }

        private static Func<LorviRioAssetResponse, object> GetSortKeySelector(string column)
        {
            // Returns null for any column name not in SortSelectors, which ApplySingleSort treats
            // as "skip this column".
            if (SortSelectors.TryGetValue(column, out var selector)) return selector;

            return null;
        }

        /// <summary>
        /// Delete configured asset details from TELMEVO database
        /// </summary>
        /// <param name="assetId">Asset Id</param>
        /// <param name="organisationId">Organisation Id</param>
        /// <returns>Boolean value if updation is successful or not</returns>
        public bool DeleteAssetFromTelmevo(int assetId, int organisationId)
        {
            bool connOpen = false;

            try
            {
                connOpen = OpenConnection();

                // As in the update, only an active row qualifies, so calling delete twice returns
                // false the second time.
                var chekQuery = @"SELECT COUNT(*) 
                                        FROM telmevo_lorvirio 
                                        WHERE asset_id = @AssetId 
                                        AND organisation_id = @OrganisationId 
                                        AND `status` = @Status;";

                var chekQueryParams = new
                {
                    AssetId = assetId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                var check = _conn.ExecuteScalar<int>(chekQuery, chekQueryParams) > 0;

                if (check)
                {
                    // This is a soft delete: the row stays and its status becomes Inactive. The
                    // WHERE has no status condition, so every row for this asset and organisation
                    // is set inactive, not just the one counted above.
                    var query = @"UPDATE telmevo_lorvirio 
                                     SET `status` = @Status 
                                     WHERE asset_id = @AssetId 
                                     AND organisation_id = @OrganisationId;";

                    var param = new
                    {
                        AssetId = assetId,
                        OrganisationId = organisationId,
                        Status = RecordStatus.Inactive
                    };

                    return _conn.Execute(query, param) > 0;
                }
                else
                {
                    return false;
                }

            }
            finally
            {
                CloseConnection(connOpen);
            }
        }

        /// <summary>
        /// Fetch asset details from TELMEVO database
        /// </summary>
        /// <param name="assetUid">Asset Uid</param>
        /// <returns>Asset details</returns>
        public LorviRioAssetDBO GetTelmevoAssetDetails(string assetUid)
        {
            bool connOpen = false;

            try
            {
                connOpen = OpenConnection();

                // Lookup is by uid alone, across all organisations. CreatedOn and ModifiedOn are
                // not selected, so those properties stay at their default values on the returned
                // object.
                var query = @"SELECT 
                                    id AS Id,
                                    asset_id AS AssetId,
                                    asset_uid AS AssetUid,
                                    site_id AS SiteId,
                                    division_id AS DivisionId,
                                    organisation_id AS OrganisationId
                                 FROM telmevo_lorvirio
                                 WHERE asset_uid = @AssetUid and `status` = @Status;";

                var param = new
                {
                    AssetUid = assetUid,
                    Status = RecordStatus.Active
                };

                // Returns null when no active row has this uid; with several matches, the first
                // one the database returns is used.
                return _conn.Query<LorviRioAssetDBO>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connOpen);
            }
        }
    }
}

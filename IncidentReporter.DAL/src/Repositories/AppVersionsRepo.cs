/*
 * Reads and writes rows of the MySQL app_versions table through Dapper. The two search methods
 * build SQL text from a filter object: an optional LIKE search over text columns, optional
 * equality filters, an ORDER BY made from mapped column names, and an optional LIMIT page followed
 * by FOUND_ROWS for the total. Insert and update stamp UTC timestamps on the record before sending
 * it. All four public methods share the BaseRepo connection, opening it only if it is closed and
 * closing it in finally only when they opened it, so a connection the caller passed in already
 * open stays open.
 */
namespace IncidentReporter.DAL.Repositories
{
    using Dapper;
    using IncidentReporter.DAL.Models;
    using MySql.Data.MySqlClient;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Each public method pairs OpenConnection with CloseConnection(wasNotOpen) in a try/finally,
    /// so the connection's state after a call matches its state before it, even when the query
    /// throws.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AppVersionsRepo : BaseRepo
    {
        /// <summary>
        /// Uses the caller's connection; methods here open it only when it is closed and never
        /// dispose it, so the caller keeps ownership.
        /// </summary>
        public AppVersionsRepo(MySqlConnection conn) : base(conn)
        {

        }

        /// <summary>
        /// Builds a new connection from the string; the repository then owns it, and methods open
        /// and close it around each call.
        /// </summary>
        public AppVersionsRepo(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// The Get method is called whenever a search for AppVersion via DeviceType/Version/IsLatest is required.
        /// </summary>
        /// <param name="appVersionsFilter">The AppVersionsFilter object.</param>
        /// <returns>The AppVersion list.</returns>
        public List<AppVersionDBO> Get(AppVersionsFilter appVersionsFilter, out int recordCount)
        {
            // Starts false outside the try so that if building the SQL throws before the
            // connection is opened, finally sees false and leaves the connection alone.
            bool wasNotOpen = false;

            // Dynamic statement to retrieve data for an app verion from the database.
            StringBuilder sb = new StringBuilder();

            try
            {
                // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT,
                // which FOUND_ROWS reads back later. The same PageNumber > 0 and PageLimit > 0
                // test is repeated when the LIMIT is added and when the result is read, and all
                // three must stay in step.
                if (appVersionsFilter.PageNumber > 0 && appVersionsFilter.PageLimit > 0)
                {
                    sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    sb.Append("SELECT ");
                }

                sb.Append(@" a.id AS Id, 
                                   a.device_type AS DeviceType,
                                   a.version AS Version,
                                   a.is_deprecated AS IsDeprecated,
                                   a.is_latest_version AS IsLatestVersion,
                                   a.description AS Description,
                                   a.release_notes AS ReleaseNotes,
                                   a.created AS CreatedOn,
                                   a.modified AS ModifiedOn,
                                   a.is_telmevo AS IsTelmevo
                               FROM app_versions AS a ");

                // WHERE is always written, so something must follow it: the search group, the
                // equality filters, or the 1=1 placeholder when neither is present.
                sb.Append(" WHERE ");

                // continue on with the Search criteria.
                if (!string.IsNullOrWhiteSpace(appVersionsFilter.SearchTerm))
                {
                    // The search term matches on version, description or release notes only;
                    // unlike GetAllVersions, device_type is not searched here.
                    var versionFilter = " a.version LIKE @searchTerm ";
                    var descriptionFilter = "OR a.description LIKE @searchTerm ";
                    var releaseNotesFilter = "OR a.release_notes LIKE @searchTerm ";
                   
                    // The parentheses keep the ORs grouped, so any AND filters appended later
                    // restrict the whole search instead of only its last alternative.
                    var searchTerm = "(" + versionFilter + " " + descriptionFilter 
                        + " " + releaseNotesFilter + ")";
                    sb.Append(searchTerm);
                }

                // Each entry is one equality test with its own placeholder; a null or blank string
                // filter, or a null flag, adds nothing, so that field is not filtered.
                List<string> WhereClause = new List<string>();
                if (!string.IsNullOrWhiteSpace(appVersionsFilter.DeviceType))
                {
                    WhereClause.Add(" a.device_type=@deviceType");
                }

                if (!string.IsNullOrWhiteSpace(appVersionsFilter.Version))
                {
                    WhereClause.Add(" a.version=@version ");
                }

                if (appVersionsFilter.IsLatestVersion != null)
                {
                    WhereClause.Add(" a.is_latest_version=@isLatestVersion ");
                }

                if (appVersionsFilter.IsTelmevo != null)
                {
                    WhereClause.Add(" a.is_telmevo = @IsTelmevo ");
                }

                // Example: SearchTerm "beta" and DeviceType "ios" give WHERE (…LIKE @searchTerm…)
                // AND a.device_type=@deviceType; with only DeviceType the AND is dropped; with
                // neither, 1=1 is written.
                if (WhereClause.Count > 0)
                {
                    if (!string.IsNullOrWhiteSpace(appVersionsFilter.SearchTerm))
                    {
                        sb.AppendFormat(" AND {0} ", string.Join(" AND ", WhereClause));

                    }
                    else
                    {
                        sb.AppendFormat(" {0} ", string.Join(" AND ", WhereClause));
                    }
                }
                else if (string.IsNullOrWhiteSpace(appVersionsFilter.SearchTerm))
                {
                    sb.Append(" 1=1 ");
                }

                // Sorting applies only when both lists exist and SortingOrder is non-empty; the
                // loop runs over SortingOrder's count and indexes SortingColumn with the same
                // index, so SortingColumn needs at least that many entries.
                if (appVersionsFilter.SortingColumn != null && appVersionsFilter.SortingOrder != null && appVersionsFilter.SortingOrder.Count > 0)
                {
                    string column = string.Empty;
                    string order = string.Empty;
                    string Sort = string.Empty;

                    for (int i = 0; i < appVersionsFilter.SortingOrder.Count; i++)
                    {
                        column = appVersionsFilter.SortingColumn[i].ToString();
                        // Any order value that starts with "desc" after trimming, in any case,
                        // becomes DESC; everything else, such as "asc", "down" or an empty string,
                        // becomes ASC. Only these two literals reach the SQL.
                        order = appVersionsFilter.SortingOrder[i].ToString().Trim().StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                        // Column names come only from the fixed map in ReturnDBColumnName; an
                        // unknown name maps to the id column.
                        Sort = ReturnDBColumnName(column) + " " + order;

                        // The first sort key opens the ORDER BY clause and later keys are appended
                        // after commas, so the list order sets sort priority.
                        if (i == 0)
                        {
                            sb.Append("order by " + Sort);
                        }
                        else
                        {
                            sb.Append(" , " + Sort);
                        }
                    }
                }
                else
                {
                    // Without sort input, the newest rows by creation time come first.
                    sb.Append(" order by a.created desc");
                }

                // This is to see whether pagination is required or not.
                if (appVersionsFilter.PageNumber > 0 && appVersionsFilter.PageLimit > 0)
                {
                    // The semicolon ends the data query so that a second statement returns the
                    // FOUND_ROWS total as a separate result set.
                    sb.Append(" Limit @pageNumber, @pageLimit; ");
                    sb.Append(" SELECT FOUND_ROWS();");
                }

                // Dapper binds these properties by name to the @ placeholders. The search term is
                // wrapped in % so LIKE matches it as a substring, for example "beta" becomes
                // "%beta%"; any % or _ typed in the term still acts as a wildcard.
                var search = new
                {
                    deviceType = appVersionsFilter.DeviceType,
                    version = appVersionsFilter.Version,
                    isLatestVersion = appVersionsFilter.IsLatestVersion,
                    pageNumber = appVersionsFilter.PageNumber,
                    pageLimit = appVersionsFilter.PageLimit,
                    IsTelmevo = appVersionsFilter.IsTelmevo,
                    searchTerm = "%" + appVersionsFilter.SearchTerm + "%",
                };

                //To retrieve the result of "count" found in the "found_rows() sql function.
                wasNotOpen = OpenConnection();
                if (appVersionsFilter.PageNumber > 0 && appVersionsFilter.PageLimit > 0)
                {
                    // QueryMultiple sends both statements in one command; its result sets must be
                    // read in statement order, rows first and then the count.
                    var resultSet = _conn.QueryMultiple(sb.ToString(), search);

                    var resultList = resultSet.Read<AppVersionDBO>(true).ToList();

                    // Single requires exactly one row from FOUND_ROWS; the value is the total
                    // number of matching rows, not the size of this page.
                    recordCount = resultSet.Read<int>(true).Single();

                    return resultList;
                    
                }
                else
                {
                    // Without paging, all matching rows are returned and recordCount is set to 0,
                    // not to the list's length.
                    recordCount = 0;
                    return _conn.Query<AppVersionDBO>(sb.ToString(), search, buffered: true).ToList();
                }
            }
            finally
            {
                // Closes only if this call opened the connection.
                CloseConnection(wasNotOpen);
            }
        }

        /// <summary>
        /// To retrieve the list of all the AppVersions in the database.
        /// </summary>
        /// <returns>The AppVersion list.</returns>
        public List<AppVersionDBO> GetAllVersions(FilterAppVersion filterAppVersion, out int recordCount)
        {

            bool wasNotOpen = false;

            // Dynamic statement to retrieve data for an app verion from the database.
            StringBuilder sb = new StringBuilder();
            try
            {
                // Same paging switch as in Get, and the same three places must agree.
                if (filterAppVersion.PageNumber > 0 && filterAppVersion.PageLimit > 0)
                {
                    sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    sb.Append("SELECT ");
                }

                // The is_telmevo test is always part of the WHERE, so this query has no 1=1
                // placeholder, and the search group is joined with AND.
                sb.Append(@" id AS Id,
                                device_type AS DeviceType,
                                version AS Version,
                                is_deprecated AS IsDeprecated,
                                is_latest_version AS IsLatestVersion,
                                description AS Description,
                                release_notes AS ReleaseNotes,
                                created AS CreatedOn,
                                modified AS ModifiedOn,
                                is_telmevo AS IsTelmevo
                                FROM app_versions WHERE is_telmevo = @IsTelmevo ");

                // Unlike Get, this search also matches device_type, across four columns in total.
                if (!string.IsNullOrWhiteSpace(filterAppVersion.SearchTerm))
                {
                    var deviceFilter = "device_type LIKE @searchTerm";
                    var versionFilter = "OR version LIKE @searchTerm";
                    var descriptionFilter = "OR description LIKE @searchTerm";
                    var releaseNotesFilter = "OR release_notes LIKE @searchTerm";

                    var searchTerm = "(" + deviceFilter + " " + versionFilter + " " + descriptionFilter 
                        + " " + releaseNotesFilter + ")";
                    sb.Append(" AND ");
                    sb.Append(searchTerm);
                }
                
                // Same sort rules as in Get, but column names come from ReturnDBColumn, without
                // the table alias, because this query has no alias.
                if ((filterAppVersion.SortingColumn != null) && (filterAppVersion.SortingOrder != null) && filterAppVersion.SortingOrder.Count > 0)
                {
                    string column = string.Empty;
                    string order = string.Empty;
                    string modifier = string.Empty;
                    string sort = string.Empty;


                    for (int i = 0; i < filterAppVersion.SortingOrder.Count; i++)
                    {
                        column = filterAppVersion.SortingColumn[i].ToString();
                        order = filterAppVersion.SortingOrder[i].ToString().Trim().StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                        // Uses the unaliased column names because this query has no table alias;
                        // unknown names map to the id column.
                        modifier = ReturnDBColumn(column);

                        // Only the Version column gets a numeric sort; every other mapped column
                        // sorts by its stored value.
                        if (modifier == "version")
                        {
                            // Splits the version on dots into three parts and sorts on each as a
                            // number, each part in the chosen direction. For "2.10.3" the parts
                            // are 2, 10 and 3, so 2.10 sorts after 2.9, whereas string order would
                            // put "2.10" first. For a two-part "2.10", the middle and last parts
                            // are both 10.
                            modifier = "CAST(SUBSTRING_INDEX(version, '.', 1) AS UNSIGNED) " + order
                                + ", CAST(SUBSTRING_INDEX(SUBSTRING_INDEX(version, '.', 2), '.', -1) AS UNSIGNED) " 
                                + order + " , CAST(SUBSTRING_INDEX(version, '.', -1) AS UNSIGNED) " + order;

                            sort = modifier;
                        }
                        else
                        {
                            sort = modifier + " " + order;
                        }

                        if (i == 0)
                        {
                            sb.Append("order by " + sort);
                        }
                        else
                        {
                            sb.Append(" , " + sort);
                        }
                    }
                }
                else
                {
                    // Default order is the newest first.
                    sb.Append(" ORDER BY created DESC");
                }

                // This is to see whether pagination is required or not.
                if (filterAppVersion.PageNumber > 0 && filterAppVersion.PageLimit > 0)
                {
                    sb.Append(" LIMIT @pageNumber, @pageLimit; ");
                    sb.Append(" SELECT FOUND_ROWS();");
                }
                
                // Only the placeholders this query can use are supplied; there are no device type,
                // version or latest-version filters here.
                var search = new
                {
                    pageNumber = filterAppVersion.PageNumber,
                    pageLimit = filterAppVersion.PageLimit,
                    IsTelmevo = filterAppVersion.IsTelmevo,
                    searchTerm = "%" + filterAppVersion.SearchTerm + "%",
                };

                //To retrieve the result of "count" found in the "found_rows() sql function.
                wasNotOpen = OpenConnection();
                if (filterAppVersion.PageNumber > 0 && filterAppVersion.PageLimit > 0)
                {
                    var resultSet = _conn.QueryMultiple(sb.ToString(), search);

                    var resultList = resultSet.Read<AppVersionDBO>(true).ToList();

                    // Read after the row set, in statement order; this holds the total match count
                    // ignoring LIMIT.
                    recordCount = resultSet.Read<int>(true).Single();

                    return resultList;
                    
                }
                else
                {
                    // As in Get, recordCount is 0 when results are not paged.
                    recordCount = 0;
                    return _conn.Query<AppVersionDBO>(sb.ToString(), search, buffered: true).ToList();
                }
            }
            finally
            {
                CloseConnection(wasNotOpen);
            }
        }

        /// <summary>
        /// This method inserts a new record to the database.
        /// </summary>
        /// <param name="newRecord">The new record to be inserted into the database.</param>
        /// <returns>The identity of the newly created record.</returns>
        public int InsertAppVersion(AppVersionDBO newRecord)
        {
            bool wasNotOpen = false;
            // Sets the timestamps on the caller's object, so after the call newRecord holds the
            // same UTC value in CreatedOn and ModifiedOn that was written.
            newRecord.CreatedOn = DateTime.UtcNow;
            newRecord.ModifiedOn = newRecord.CreatedOn;

            try
            {
                // LAST_INSERT_ID gives the id generated on this connection, which is why it runs
                // in the same command as the INSERT; ExecuteScalar returns that value as the new
                // id.
                string sql = @"INSERT INTO app_versions 
                                    (device_type, version, is_deprecated, is_latest_version, description, release_notes, created, modified, is_telmevo)
                                    VALUES
                                    (@DeviceType, @Version, @IsDeprecated, @IsLatestVersion, @Description, @ReleaseNotes, @CreatedOn, @ModifiedOn, @IsTelmevo);
                                 SELECT LAST_INSERT_ID();";
                // DeviceType must hold a value here; its text form is written lower-cased rather
                // than as given.
                var newSession = new
                {
                    DeviceType = newRecord.DeviceType.Value.ToString().ToLower(),
                    newRecord.Version,
                    newRecord.IsDeprecated,
                    newRecord.IsLatestVersion,
                    newRecord.Description,
                    newRecord.ReleaseNotes,
                    newRecord.CreatedOn,
                    newRecord.ModifiedOn,
                    newRecord.IsTelmevo,
                };

                wasNotOpen = OpenConnection();
                // The connection is opened before the command runs and, if this call opened it,
                // closed again in finally.
                return _conn.ExecuteScalar<int>(sql, newSession);
            }
            finally
            {
                CloseConnection(wasNotOpen);
            }
        }

        /// <summary>
        /// This method updates an existing record in the database.
        /// </summary>
        /// <param name="updatedRecord">The new record to be inserted into the database.</param>
        /// <returns>The ID of the row affected.</returns>
        public int UpdateAppVersion(AppVersionDBO updatedRecord)
        {
            bool wasNotOpen = false;
            // Only ModifiedOn is refreshed, on the caller's object; created is not in the SET
            // list, so the stored creation time stays unchanged.
            updatedRecord.ModifiedOn = DateTime.UtcNow;

            try
            {
                // Every listed column is overwritten from updatedRecord, so a field left empty on
                // the object replaces the stored value.
                string sql = @"UPDATE app_versions
                                SET device_type = @DeviceType,
                                version = @Version,
                                is_deprecated = @IsDeprecated,
                                is_latest_version = @IsLatestVersion,
                                description = @Description,
                                release_notes = @ReleaseNotes,
                                modified = @ModifiedOn,
                                is_telmevo = @IsTelmevo
                                WHERE id = @Id;";
                // The DeviceType value is lower-cased as on insert, and Id selects the single row
                // through the WHERE clause.
                var update = new
                {
                    updatedRecord.Id,
                    DeviceType = updatedRecord.DeviceType.Value.ToString().ToLower(),
                    updatedRecord.Version,
                    updatedRecord.IsDeprecated,
                    updatedRecord.IsLatestVersion,
                    updatedRecord.Description,
                    updatedRecord.ReleaseNotes,
                    updatedRecord.ModifiedOn,
                    updatedRecord.IsTelmevo,
                };

                wasNotOpen = OpenConnection();
                // Returns the affected-row count that Execute reports, not a row id; 0 means no
                // row with that Id was updated.
                return _conn.Execute(sql, update);
            }
            finally
            {
                CloseConnection(wasNotOpen);
            }
        }

        /// <summary>
        /// Gets the sort column
        /// </summary>
        /// <param name="sortColumn">Sort column string</param>
        /// <returns>column name</returns>
        private string ReturnDBColumn(string sortColumn)
        {
            // Falls back to the id column for any name not listed, including null.
            string DBcolumn = "id";

            // Matching is exact and case-sensitive on the property names, so "deviceType" or
            // "device_type" falls back to id.
            if (sortColumn == "DeviceType")
            {
                DBcolumn = "device_type";
            }
            else if (sortColumn == "Version")
            {
                DBcolumn = "version";
            }
            else if (sortColumn == "Description")
            {
                DBcolumn = "description";
            }
            else if (sortColumn == "ReleaseNotes")
            {
                DBcolumn = "release_notes";
            }
            else if (sortColumn == "CreatedOn")
            {
                DBcolumn = "created";
            }
            else if (sortColumn == "ModifiedOn")
            {
                DBcolumn = "modified";
            }
            else if (sortColumn == "IsDeprecated")
            {
                DBcolumn = "is_deprecated";
            }
            else if (sortColumn == "IsLatestVersion")
            {
                DBcolumn = "is_latest_version";
            }
            else if (sortColumn == "IsTelmevo")
            {
                DBcolumn = "is_telmevo";
            }

            // The result is always one of these fixed literals and never the input text, which is
            // what lets callers concatenate it directly into ORDER BY.
            return DBcolumn;
        }

        /// <summary>
        /// Gets the sort column
        /// </summary>
        /// <param name="sortColumn">Sort column string</param>
        /// <returns>column name</returns>
        private string ReturnDBColumnName(string sortColumn)
        {
            // Falls back to the id column for any name not listed, including null.
            string DBcolumn = "a.id";

            // Same mapping as ReturnDBColumn, with the "a." prefix that matches the table alias
            // used in Get's query.
            if (sortColumn == "DeviceType")
            {
                DBcolumn = "a.device_type";
            }
            else if (sortColumn == "Version")
            {
                DBcolumn = "a.version";
            }
            else if (sortColumn == "Description")
            {
                DBcolumn = "a.description";
            }
            else if (sortColumn == "ReleaseNotes")
            {
                DBcolumn = "a.release_notes";
            }
            else if (sortColumn == "CreatedOn")
            {
                DBcolumn = "a.created";
            }
            else if (sortColumn == "ModifiedOn")
            {
                DBcolumn = "a.modified";
            }
            else if (sortColumn == "IsDeprecated")
            {
                DBcolumn = "a.is_deprecated";
            }
            else if (sortColumn == "IsLatestVersion")
            {
                DBcolumn = "a.is_latest_version";
            }
            else if (sortColumn == "IsTelmevo")
            {
                DBcolumn = "a.is_telmevo";
            }

            return DBcolumn;
        }
    }
}

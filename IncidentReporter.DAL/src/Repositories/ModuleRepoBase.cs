using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Shared reads of the module repositories the scheduled jobs use: a list query, a count and
    /// the reminder rows due in the last three minutes (the window the inspection reminders use);
    /// and those every V2 record table answers the same way (workflow dimensions, records of given
    /// categories, the uids taken, the records pending with a user and whom they are pending with).
    /// The table and column names are the fixed module tables named by the callers.
    /// </summary>
    public abstract class ModuleRepoBase : BaseRepo
    {
        protected ModuleRepoBase(MySqlConnection conn) : base(conn)
        {
        }

        protected ModuleRepoBase(string connectionString) : base(connectionString)
        {
        }

        protected List<T> QueryList<T>(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<T>(sql, param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        protected int Execute(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        protected int InsertReturningId(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql + " SELECT LAST_INSERT_ID();", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The reminder status rows whose trigger time fell in the last three minutes, joined by
        /// the caller's SQL; @CurrentDateTime is now in UTC.
        /// </summary>
        protected List<T> DueReminders<T>(string sql)
        {
            return QueryList<T>(sql, new { CurrentDateTime = DateTime.UtcNow, Status = 1 });
        }

        /// <summary>Active records of a module table in the given categories raised at the site in the period.</summary>
        internal Task<int> CountByCategory(string table, int orgId, int siteId, List<int> categoryIds, DateTime startDate, DateTime endDate)
        {
            if (categoryIds == null || categoryIds.Count == 0)
                return Task.FromResult(0);
            return ExecuteScalarAsync("SELECT COUNT(*) FROM " + table + @"
                                       WHERE organisation_id = @OrgId AND site_id = @SiteId AND category_id IN @CategoryIds
                                         AND status = 1 AND created_on BETWEEN @StartDate AND @EndDate;",
                new { OrgId = orgId, SiteId = siteId, CategoryIds = categoryIds, StartDate = startDate, EndDate = endDate });
        }

        /// <summary>The workflow dimensions (the category) of one active record of a module table; null when there is none.</summary>
        internal Task<EntityWorkflowDimensionsDto> DimensionsById(string table, int orgId, int id)
        {
            return QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                "SELECT category_id AS CategoryTypeId FROM " + table + @"
                  WHERE organisation_id = @OrgId AND id = @Id AND status = @Status;",
                new { OrgId = orgId, Id = id, Status = RecordStatus.Active });
        }

        /// <summary>The ids of the organisation's active records of a module table in the given categories (none for none).</summary>
        internal async Task<List<int>> RecordIdsByCategory(string table, int orgId, List<int> categoryIds)
        {
            if (categoryIds == null || !categoryIds.Any())
                return new List<int>();

            return await QueryListAsync<int>(
                "SELECT id FROM " + table + @"
                  WHERE organisation_id = @OrgId AND category_id IN @CategoryIds AND status = @Status;",
                new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>Every uid of the organisation's records in a module table (whatever their status), for the next serial.</summary>
        protected Task<List<string>> ExistingUids(string table, int orgId)
        {
            return QueryListAsync<string>("SELECT uid FROM " + table + " WHERE organisation_id = @OrgId AND uid IS NOT NULL;", new { OrgId = orgId });
        }

        /// <summary>The ids of a module table's records pending with the user (by category and creator).</summary>
        protected List<int> PendingWithMeIds(int orgId, int moduleId, int currentUserId,
            string table, string checksTable, string idColumn, string stateColumn, string stateTypeColumn)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId, table, checksTable, idColumn, stateColumn, stateTypeColumn, "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>Whom each of the given records of a module table is pending with, by record id.</summary>
        protected Dictionary<int, string> PendingWithNames(int orgId, int moduleId, List<int> ids,
            string table, string checksTable, string idColumn, string stateColumn, string stateTypeColumn)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithQueryHelper.GetPendingWithNameMap(
                    _conn, orgId, moduleId, ids, table, checksTable, idColumn, stateColumn, stateTypeColumn, "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

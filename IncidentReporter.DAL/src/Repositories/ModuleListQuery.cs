using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The list query of a module table (FIRs, investigations): the organisation's active rows, narrowed by the
    /// filters a list page sends, then sorted, optionally paged, and counted. Column names come from the callers'
    /// fixed SQL, never from the request; every value is a parameter.
    /// </summary>
    internal sealed class ModuleListQuery
    {
        private readonly StringBuilder _where;

        public ModuleListQuery(string alias, int orgId)
        {
            _where = new StringBuilder(" WHERE " + alias + ".organisation_id = @OrgId AND " + alias + ".status = @Status");
            Parameters = new DynamicParameters();
            Parameters.Add("OrgId", orgId);
            Parameters.Add("Status", RecordStatus.Active);
        }

        public DynamicParameters Parameters { get; }

        public string Where => _where.ToString();

        /// <summary>Rows whose column is one of the ids; no narrowing when none are given.</summary>
        public void In(string column, string name, List<int> ids)
        {
            if (ids == null || !ids.Any())
                return;
            _where.Append(" AND " + column + " IN @" + name);
            Parameters.Add(name, ids);
        }

        /// <summary>Rows of the categories the user may see: none when the resolved list is empty.</summary>
        public void AccessibleCategories(string column, List<int> categoryIds)
        {
            if (categoryIds == null)
                return;
            _where.Append(categoryIds.Any() ? " AND " + column + " IN @CategoryIds" : " AND 1 = 0");
            Parameters.Add("CategoryIds", categoryIds);
        }

        /// <summary>Rows where any of the columns contains the term.</summary>
        public void Search(string term, params string[] columns)
        {
            if (string.IsNullOrWhiteSpace(term))
                return;
            _where.Append(" AND (" + string.Join(" OR ", columns.Select(c => c + " LIKE @Search")) + ")");
            Parameters.Add("Search", "%" + term.Trim() + "%");
        }

        /// <summary>Rows whose date expression falls in the period (either end open).</summary>
        public void Period(string dateExpression, DateTime? start, DateTime? end)
        {
            if (start.HasValue)
            {
                _where.Append(" AND " + dateExpression + " >= @StartDate");
                Parameters.Add("StartDate", start.Value);
            }
            if (end.HasValue)
            {
                _where.Append(" AND " + dateExpression + " <= @EndDate");
                Parameters.Add("EndDate", end.Value);
            }
        }

        /// <summary>Only the rows pending with the user (none when there are none), when asked.</summary>
        public void PendingWithMe(string idColumn, bool showPendingWithMe, List<int> pendingWithMeIds)
        {
            if (!showPendingWithMe || pendingWithMeIds == null)
                return;
            _where.Append(" AND " + idColumn + " IN @PendingWithMeIds");
            Parameters.Add("PendingWithMeIds", pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 });
        }

        /// <summary>Only the user's own rows, when only those may be seen.</summary>
        public void Owner(string creatorColumn, int? showOwnUserId)
        {
            if (!showOwnUserId.HasValue)
                return;
            _where.Append(" AND " + creatorColumn + " = @ShowOwnUserId");
            Parameters.Add("ShowOwnUserId", showOwnUserId.Value);
        }

        /// <summary>Any further condition of the caller's (with its parameters added by the caller).</summary>
        public void And(string condition)
        {
            _where.Append(" AND " + condition);
        }

        /// <summary>"ASC" only for a first sort order of "asc"; else "DESC" (newest first).</summary>
        public static string SortOrder(List<string> sortingOrder)
        {
            return string.Equals(sortingOrder?.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        }

        /// <summary>
        /// The report counts per site (and class) of a module table: "SELECT keys," then the records created in the
        /// period, month to date and year to date (sums over the creation column), then the caller's rest (further
        /// columns, FROM, WHERE, GROUP BY) with @OrgId, @ActiveStatus, @SiteIds and the periods' bounds as parameters.
        /// No site gives no rows.
        /// </summary>
        public static List<ReportCountRow> ReportCounts(IDbConnection conn, string keys, string createdColumn, string rest, int orgId,
            List<int> siteIds, DateTime periodStart, DateTime periodEnd, DateTime monthStart, DateTime monthEnd, DateTime yearStart, DateTime yearEnd)
        {
            if (siteIds == null || !siteIds.Any()) return new List<ReportCountRow>();

            string sql = "SELECT " + keys + @",
                CAST(COALESCE(SUM(" + createdColumn + @" BETWEEN @PeriodStart AND @PeriodEnd), 0) AS SIGNED) AS PeriodCount,
                CAST(COALESCE(SUM(" + createdColumn + @" BETWEEN @MonthStart AND @MonthEnd), 0) AS SIGNED) AS MtdCount,
                CAST(COALESCE(SUM(" + createdColumn + @" BETWEEN @YearStart AND @YearEnd), 0) AS SIGNED) AS YtdCount" + rest;
            bool opened = conn.State == ConnectionState.Closed;
            if (opened)
                conn.Open();
            try
            {
                return conn.Query<ReportCountRow>(sql, new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    PeriodStart = periodStart,
                    PeriodEnd = periodEnd,
                    MonthStart = monthStart,
                    MonthEnd = monthEnd,
                    YearStart = yearStart,
                    YearEnd = yearEnd
                }).ToList();
            }
            finally
            {
                if (opened)
                    conn.Close();
            }
        }

        /// <summary>
        /// Runs "SELECT columns FROM ... WHERE ... ORDER BY ..." with LIMIT offset, limit when a limit is given, and
        /// returns the rows and the number of all matching rows. A closed connection is opened for the call and
        /// closed after it; an open one (a caller's) stays open.
        /// </summary>
        public async Task<(List<T> Rows, int Count)> RunAsync<T>(IDbConnection conn, string columns, string from, string orderBy, int offset, int limit)
        {
            string query = "SELECT" + columns + from + Where + " ORDER BY " + orderBy;
            if (limit > 0)
            {
                query += " LIMIT @Offset, @PageLimit";
                Parameters.Add("Offset", Math.Max(0, offset));
                Parameters.Add("PageLimit", limit);
            }

            bool opened = conn.State == ConnectionState.Closed;
            if (opened)
                conn.Open();
            try
            {
                var rows = (await conn.QueryAsync<T>(query + ";", Parameters).ConfigureAwait(false)).ToList();
                int count = limit > 0
                    ? await conn.ExecuteScalarAsync<int>("SELECT COUNT(*)" + from + Where + ";", Parameters).ConfigureAwait(false)
                    : rows.Count;
                return (rows, count);
            }
            finally
            {
                if (opened)
                    conn.Close();
            }
        }
    }

    /// <summary>One row of ModuleListQuery.ReportCounts: a site's (and class's) counts.</summary>
    internal sealed class ReportCountRow
    {
        public int SiteId { get; set; }
        public string IncidentClass { get; set; }
        public int PeriodCount { get; set; }
        public int MtdCount { get; set; }
        public int YtdCount { get; set; }
        public int PendingCount { get; set; }
    }
}

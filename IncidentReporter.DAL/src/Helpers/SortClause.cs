using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// An ORDER BY list from a list filter's sorting columns and orders (AttendanceRepo, CoursesRepo): only the columns
    /// the caller names are used, each ascending unless its order is "desc"; the fallback when none is usable.
    /// </summary>
    public static class SortClause
    {
        public static string Build(Dictionary<string, string> sortable, List<string> columns, List<string> orders, string fallback)
        {
            var orderBy = new List<string>();
            for (int i = 0; columns != null && i < columns.Count; i++)
            {
                string column;
                if (columns[i] == null || !sortable.TryGetValue(columns[i], out column)) continue;
                bool desc = orders != null && i < orders.Count && string.Equals(orders[i], "desc", StringComparison.OrdinalIgnoreCase);
                orderBy.Add(column + (desc ? " DESC" : " ASC"));
            }
            return orderBy.Any() ? string.Join(", ", orderBy) : fallback;
        }
    }
}

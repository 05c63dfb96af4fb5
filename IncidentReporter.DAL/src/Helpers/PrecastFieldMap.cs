/*
 * Restricts precast column names to fixed sets, so callers only ever get back one of the known
 * names, and normalises the sort direction to ASC or DESC. Both sets are built from
 * PrecastColumnNames with ordinal, case-sensitive comparison, so Level does not match level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Maps payload fields onto dedicated precast columns.
    /// </summary>
    public static class PrecastFieldMap
    {
        /// <summary>
        /// Every name in PrecastColumnNames except full_id.
        /// </summary>
        private static readonly HashSet<string> WritableCoreColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            PrecastColumnNames.UniqueId,
            PrecastColumnNames.SdId,
            PrecastColumnNames.Level,
            PrecastColumnNames.Length,
            PrecastColumnNames.Width,
            PrecastColumnNames.Thickness,
            PrecastColumnNames.VolM3,
            PrecastColumnNames.TonnageMt,
            PrecastColumnNames.Pour,
            PrecastColumnNames.Grade,
            PrecastColumnNames.PlanCastDate,
            PrecastColumnNames.CastedDate,
            PrecastColumnNames.PlanDispatchDate,
            PrecastColumnNames.DispatchDate,
            PrecastColumnNames.PlannedErectionDate,
            PrecastColumnNames.ErectionDate,
            PrecastColumnNames.CastingRemarks,
            PrecastColumnNames.DispatchRemarks,
            PrecastColumnNames.ErectionRemarks,
            PrecastColumnNames.ProjectId,
            PrecastColumnNames.TowerId
        };

        /// <summary>
        /// Unlike the writable set, this adds full_id and leaves out the three remarks columns,
        /// project_id and tower_id.
        /// </summary>
        private static readonly HashSet<string> SortableColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            PrecastColumnNames.UniqueId,
            PrecastColumnNames.SdId,
            PrecastColumnNames.FullId,
            PrecastColumnNames.Level,
            PrecastColumnNames.Length,
            PrecastColumnNames.Width,
            PrecastColumnNames.Thickness,
            PrecastColumnNames.VolM3,
            PrecastColumnNames.TonnageMt,
            PrecastColumnNames.Pour,
            PrecastColumnNames.Grade,
            PrecastColumnNames.PlanCastDate,
            PrecastColumnNames.CastedDate,
            PrecastColumnNames.PlanDispatchDate,
            PrecastColumnNames.DispatchDate,
            PrecastColumnNames.PlannedErectionDate,
            PrecastColumnNames.ErectionDate
        };

        public const string DefaultSortColumn = PrecastColumnNames.UniqueId;

        /// <summary>
        /// The column is set to the key itself on success and to null on failure, so callers must
        /// check the returned flag.
        /// </summary>
        public static bool TryGetWritableColumn(string coreKey, out string column)
        {
            if (!string.IsNullOrWhiteSpace(coreKey) && WritableCoreColumns.Contains(coreKey))
            {
                column = coreKey;
                return true;
            }

            column = null;
            return false;
        }

        public static string GetSortColumn(string requested)
        {
            // An unknown, blank or differently cased name falls back to unique_id instead of
            // failing; Grade gives unique_id, while grade gives grade.
            if (!string.IsNullOrWhiteSpace(requested) && SortableColumns.Contains(requested))
            {
                return requested;
            }

            return DefaultSortColumn;
        }

        public static string GetSortDirection(string requested)
        {
            // Only desc, in any case, gives DESC. Null, blank or any other text gives ASC.
            return string.Equals(requested, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
        }
    }
}

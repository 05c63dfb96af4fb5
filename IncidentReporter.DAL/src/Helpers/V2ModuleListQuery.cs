/*
 * Builds the filter clauses, sort choice and Dapper parameters for a paged list query over one
 * aliased record table. The caller's SELECT must join aliases il, cc and u, which the sort and
 * search expressions reference. The caller appends AppendFilters output to its WHERE text and
 * passes the object from BuildParameters. Both methods use the same gates (HasAny,
 * HasPendingWithMe, AssociationFilterIndexes), so every placeholder emitted has a parameter. Sort
 * names are looked up in a fixed map with the record id as fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.DAL.Helpers
{
    public sealed class V2ModuleListQuery
    {
        private const string SearchParameter = "@SearchTerm";

        /// <summary>
        /// Table alias that Column prefixes to every record column.
        /// </summary>
        private readonly string alias;
        /// <summary>
        /// Name of the record's state column, also the stem of the state type id column used for
        /// status filtering.
        /// </summary>
        private readonly string stateColumn;
        /// <summary>
        /// Dapper parameter name for status ids, shared by AppendFilters and BuildParameters so the
        /// placeholder and value agree.
        /// </summary>
        private readonly string statusParameter;
        private readonly Dictionary<string, string> sortColumns;

        public V2ModuleListQuery(
            string alias,
            string stateColumn,
            string statusParameter)
        {
            this.alias = alias;
            this.stateColumn = stateColumn;
            this.statusParameter = statusParameter;
            // Set before the map is built because several entries reuse it.
            DefaultSortColumn = Column("id");
            // Keys are lower-case to match the normalisation in GetSortColumn. site and sitename
            // share il.location_name, while department and departmentname sort by the record id.
            sortColumns = new Dictionary<string, string>
            {
                { "uid", Column("uid") },
                { "id", DefaultSortColumn },
                { "site", "il.location_name" },
                { "sitename", "il.location_name" },
                { "category", "cc.name" },
                { "categoryname", "cc.name" },
                { "department", DefaultSortColumn },
                { "departmentname", DefaultSortColumn },
                { "requestedby", "u.display_name" },
                { "initiatedby", "u.display_name" },
                { "status", Column(stateColumn) },
                { "createdon", Column("created_on") },
                { "modifiedon", Column("modified_on") }
            };
        }

        public string DefaultSortColumn { get; }

        /// <summary>
        /// PageNumber must be set and PageLimit above zero; a null or zero limit means no paging.
        /// </summary>
        public static bool HasPaging(IV2ModuleExportFilter filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.GetValueOrDefault() > 0;
        }

        public string GetSortColumn(IV2ModuleListFilter filter)
        {
            // Only the first sorting column counts. " SiteName " becomes "sitename" and sorts by
            // il.location_name, and a null or unknown name falls back to the id.
            var sortName = filter.SortingColumn?
                .FirstOrDefault()?.Trim().ToLowerInvariant() ?? string.Empty;

            return sortColumns.TryGetValue(sortName, out var column)
                ? column
                : DefaultSortColumn;
        }

        /// <summary>
        /// Anything but "asc" in any case, including null or an empty list, sorts descending.
        /// </summary>
        public static string GetSortOrder(IV2ModuleListFilter filter)
        {
            var order = filter.SortingOrder?.FirstOrDefault();
            return "asc".Equals(order, StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        public void AppendFilters(
            StringBuilder query,
            IV2ModuleListFilter filter,
            List<int> statusIds)
        {
            AppendWhenAny(query, filter.SiteIds, Column("site_id"), "SiteIds");
            AppendWhenAny(query, filter.InitiatedBy, Column("created_by"), "InitiatedBy");
            // The state filter uses the type id column, so with alias i and state column state it
            // emits i.state_type_id IN the status parameter.
            AppendWhenAny(query, statusIds, Column(stateColumn) + "_type_id", statusParameter);
            AppendWhenAny(query, filter.CategoryIds, Column("category_id"), "CategoryIds");

            var createdOnColumn = Column("created_on");

            // DATE() on both sides compares whole days, so a ToDate carrying a time still includes
            // that entire day.
            if (filter.FromDate.HasValue)
            {
                query.Append(
                    " AND DATE(" + createdOnColumn + ") >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(
                    " AND DATE(" + createdOnColumn + ") <= DATE(@ToDate)");
            }

            // The OR'd search terms are parenthesised so they form one AND condition.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query
                    .Append(" AND (")
                    .Append(BuildSearchCondition())
                    .Append(')');
            }

            // The restriction applies only when the flag is set and ids exist; a set flag with no
            // ids leaves the list unrestricted.
            if (HasPendingWithMe(filter))
            {
                query.Append(
                    " AND " + Column("id") + " IN @PendingWithMeIds");
            }

            // Indexes are positions in the original list, so skipped filters leave gaps: filters 0
            // and 2 produce suffixes _0 and _2.
            foreach (var index in AssociationFilterIndexes(filter.AssociationFilters))
            {
                query.Append(BuildAssociationCondition(index));
            }
        }

        public DynamicParameters BuildParameters(
            int orgId,
            int sourceModuleId,
            IV2ModuleListFilter filter,
            List<int> statusIds)
        {
            int? pageOffset = null;
            if (HasPaging(filter))
            {
                // The page number is clamped to at least 1 and made zero-based, and the parameter
                // named PageNumber carries the row offset. Page 3 with limit 20 gives offset 40,
                // and page 0 gives 0.
                var pageNumber = Math.Max(filter.PageNumber.Value, 1) - 1;
                pageOffset = pageNumber * filter.PageLimit.Value;
            }

            var parameters = new DynamicParameters();
            // Null lists become empty lists so these parameters always exist. A null search term
            // gives "%%", which is used only when a search condition was appended.
            parameters.AddDynamicParams(new Dictionary<string, object>
            {
                ["OrgId"] = orgId,
                ["Status"] = RecordStatus.Active,
                ["SiteIds"] = filter.SiteIds ?? new List<int>(),
                ["InitiatedBy"] = filter.InitiatedBy ?? new List<int>(),
                ["CategoryIds"] = filter.CategoryIds ?? new List<int>(),
                [statusParameter] = statusIds ?? new List<int>(),
                ["FromDate"] = filter.FromDate,
                ["ToDate"] = filter.ToDate,
                ["SearchTerm"] = "%" + filter.SearchTerm?.Trim() + "%",
                ["PageNumber"] = pageOffset,
                ["PageLimit"] = filter.PageLimit,
                ["SourceModuleId"] = sourceModuleId
            });

            // Uses the same index sequence as AppendFilters, so each TargetModuleId_n and
            // TargetRecordIds_n placeholder gets its value.
            foreach (var index in AssociationFilterIndexes(filter.AssociationFilters))
            {
                var associationFilter = filter.AssociationFilters[index];
                parameters.Add(
                    $"TargetModuleId_{index}",
                    associationFilter.TargetModuleId);
                parameters.Add(
                    $"TargetRecordIds_{index}",
                    associationFilter.TargetRecordIds);
            }

            if (HasPendingWithMe(filter))
            {
                parameters.Add(
                    "PendingWithMeIds",
                    filter.PendingWithMeIds);
            }

            return parameters;
        }

        private static bool HasAny(List<int> values)
        {
            return values != null && values.Count > 0;
        }

        private static void AppendWhenAny(
            StringBuilder query,
            List<int> values,
            string column,
            string parameter)
        {
            if (!HasAny(values))
            {
                return;
            }

            query.Append(
                " AND " + column + " IN @" + parameter);
        }

        private static bool HasPendingWithMe(IV2ModuleListFilter filter)
        {
            return filter.ShowPendingWithMe && HasAny(filter.PendingWithMeIds);
        }

        private static IEnumerable<int> AssociationFilterIndexes(
            List<ModuleAssociationFilterDto> associationFilters)
        {
            // A null list yields no indexes, and entries with null or empty TargetRecordIds are
            // skipped.
            return Enumerable.Range(0, associationFilters?.Count ?? 0)
                .Where(index => associationFilters[index]
                    .TargetRecordIds?.Any() == true);
        }

        private string Column(string name)
        {
            return alias + "." + name;
        }

        /// <summary>
        /// Dates are searched as day, abbreviated month and year text via DATE_FORMAT, so a term
        /// can match the formatted date string.
        /// </summary>
        private string BuildSearchCondition()
        {
            string[] searchableColumns =
            {
                Column("uid"),
                "il.location_name",
                "cc.name",
                "u.display_name",
                Column(stateColumn),
                "DATE_FORMAT(" + Column("created_on") + ", '%d-%b-%Y')",
                "DATE_FORMAT(" + Column("modified_on") + ", '%d-%b-%Y')"
            };

            return string.Join(
                " OR ",
                searchableColumns.Select(
                    column => column + " LIKE @SearchTerm"));
        }

        /// <summary>
        /// Keeps the record only if an active link exists from it, under the source module, to one
        /// of the target module's chosen records, through a primary and active association
        /// configuration. Status is bound to RecordStatus.Active.
        /// </summary>
        private string BuildAssociationCondition(int index)
        {
            return
                " AND EXISTS (SELECT 1 "
                + "FROM module_record_associations mra "
                + "INNER JOIN org_module_association_configs omac "
                + "ON mra.association_config_id = omac.id "
                + "WHERE mra.source_record_id = " + Column("id")
                + " AND mra.source_module_id = @SourceModuleId"
                + $" AND mra.target_module_id = @TargetModuleId_{index}"
                + $" AND mra.target_record_id IN @TargetRecordIds_{index}"
                + " AND mra.status = @Status"
                + " AND omac.is_primary_association = 1"
                + " AND omac.status = @Status)";
        }
    }
}

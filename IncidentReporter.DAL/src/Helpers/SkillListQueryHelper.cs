/*
 * Turns raw list-request inputs into one paging, sorting and search decision: a sort key from the
 * first requested column, an ascending flag, whether paging applies, a row offset and a capped
 * page size, an all-sites text match, and signed hh:mm text for a time offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Shared paging, sorting, and search rules for skill list queries.
    /// Only one sort column is applied per request.
    /// </summary>
    public static class SkillListQueryHelper
    {
        public const int DefaultMaxPageLimit = 100;
        public const int AllRows = int.MaxValue;
        public const string AllSitesText = "all sites";
        public const string DefaultSortKey = "default";

        /// <summary>
        /// Only the first entry counts. It is trimmed and lower-cased, so " Name " gives "name". A
        /// null list, an empty list, a null entry or an unknown column all give DefaultSortKey.
        /// </summary>
        public static string SortKey(IList<string> sortingColumn)
        {
            switch (sortingColumn?.FirstOrDefault()?.Trim().ToLowerInvariant())
            {
                case "name":
                    return "name";
                case "shortcode":
                    return "shortcode";
                case "category":
                    return "category";
                case "createdon":
                    return "createdon";
                case "modifiedon":
                    return "modifiedon";
                default:
                    return DefaultSortKey;
            }
        }

        /// <summary>
        /// True only when the first entry is "asc", ignoring case and surrounding spaces. Null,
        /// empty or "desc" give false, so descending is the fallback.
        /// </summary>
        public static bool IsAscending(IList<string> sortingOrder)
        {
            return string.Equals(sortingOrder?.FirstOrDefault()?.Trim(), "asc", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Paging needs both a page number and a positive limit. A null, zero or negative limit
        /// means no paging, whatever the page number.
        /// </summary>
        public static bool HasPaging(int? pageNumber, int? pageLimit)
        {
            return pageNumber.HasValue && pageLimit.GetValueOrDefault() > 0;
        }

        /// <summary>
        /// Pages are 1-based, and a page number below 1 is treated as 1. Page 3 with limit 20 gives
        /// offset 40, and page 0 gives offset 0.
        /// </summary>
        public static int Offset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// A maximum of zero or less turns the cap off. (500, 0) returns 500 and (500, 100) returns
        /// 100.
        /// </summary>
        public static int ClampPageLimit(int pageLimit, int maxPageLimit)
        {
            if (maxPageLimit <= 0)
            {
                return pageLimit;
            }

            return Math.Min(pageLimit, maxPageLimit);
        }

        /// <summary>
        /// Matches when the trimmed, lower-cased text is a substring of "all sites", so "all",
        /// "Sites" or "l s" match. Blank or null text never matches.
        /// </summary>
        public static bool MatchesAllSitesText(string searchText)
        {
            return !string.IsNullOrWhiteSpace(searchText)
                && AllSitesText.Contains(searchText.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The sign is added by hand because the "hh\:mm" custom TimeSpan format leaves it out.
        /// 5h30 gives "+05:30", -3h gives "-03:00", and zero gives "+00:00".
        /// </summary>
        public static string FormatOffset(TimeSpan offset)
        {
            return (offset >= TimeSpan.Zero ? "+" : "-") + offset.ToString("hh\\:mm");
        }
    }
}

/*
 * Plain property classes for health types, their site links, health statuses and health checks,
 * plus the filter, dropdown and paged-list shapes built around them. They hold no logic, and every
 * property starts at its CLR default: null for strings and lists, 0 for ints, DateTime.MinValue
 * for dates. The row classes share the CreatedBy/CreatedOn/ModifiedBy/ModifiedOn audit fields and
 * an int Status. HealthTypeListResult pairs one page of HealthTypeDBO rows with a TotalCount for
 * the whole match.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class HealthCheckDBO
    {
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Held as an unparsed string; nothing here gives it a structure, so each reader and writer
        /// must agree on its format.
        /// </summary>
        public string Checks { get; set; }
        public int HealthId { get; set; }
        public int Status { get; set; }
    }

    public class HealthStatusDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int Status { get; set; }
    }

    public class HealthTypeDBO
    {
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public string HealthTypeName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This is a string, while the create and update requests carry Configuration as an object,
        /// so the two do not map onto each other by name or type.
        /// </summary>
        public string ConfigurationJson { get; set; }
        public string ShortCode { get; set; }
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
    }

    public class HealthTypeDropDownDTO
    {
        public string HealthTypeName { get; set; }
    }

    public class HealthTypeFilterDTO
    {
        public string SearchTerm { get; set; }
        /// <summary>
        /// This is a list even though the name is singular. Null and empty are not told apart here.
        /// </summary>
        public List<int> SiteId { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, and nothing keeps their lengths
        /// equal. Code that pairs them by index has to cope with a mismatch.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// Both paging values default to 0 when unset, and neither is range-checked here.
        /// </summary>
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
    }

    public class HealthTypeListResult
    {
        public List<HealthTypeDBO> HealthTypes { get; set; }
        /// <summary>
        /// This is the count for the whole match, not for this page. For example, 45 matches at a
        /// page size of 20 give a TotalCount of 45 with 20 rows on the first page.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public class HealthTypeSiteDBO
    {
        public int HealthTypeId { get; set; }
        public int SiteId { get; set; }
        public int Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

}

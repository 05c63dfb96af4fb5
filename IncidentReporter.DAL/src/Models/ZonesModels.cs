/*
 * Shapes for zones, which group sites within an organisation: the stored zone row, a detailed view
 * with creator and modifier names and its sites, a list filter with paging and sorting, and a
 * result that carries the rows with a total count.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ZoneDbo
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Status is a plain int here, whereas ZoneDetailsDbo types it as RecordStatus.
        /// </summary>
        public int Status { get; set; }
        public string ZoneName { get; set; }
    }

    public class ZoneDetailsDbo
    {
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public string CreatedByName { get; set; }
        public int Id { get; set; }
        public string ModifiedByName { get; set; }
        /// <summary>
        /// Sites is not initialized, so it stays null until it is filled.
        /// </summary>
        public List<ZoneSiteDetailsDbo> Sites { get; set; }
    }

    public class ZoneFilterDto
    {
        public List<int> SiteIds { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, so a sort over several columns is
        /// passed as two lists rather than as pairs.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class ZoneListResult
    {
        /// <summary>
        /// TotalCount is held apart from Zones, so it can exceed the number of rows returned for
        /// one page.
        /// </summary>
        public int TotalCount { get; set; }
        public List<ZoneDetailsDbo> Zones { get; set; }
    }

    public class ZoneSiteDbo
    {
        public int ZoneId { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class ZoneSiteDetailsDbo
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int ZoneId { get; set; }
    }
}

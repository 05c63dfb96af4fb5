/*
 * The monthly site KPI report is a tree with one entry per KPI, one month item per month, and one
 * site value per site. For example, two sites over three months give each KPI three month items of
 * up to two site values each. The batch response also lists the sites and the month range once, at
 * the top.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // The monthly site KPI report (EmployeeKpiBLL's batch response and ExcelHelper's workbook of
    // it).

    /// <summary>A plant KPI lookup entry: its id, description, section label and order.</summary>
    public partial class PlantKpiDBO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// This is nullable, so a KPI entry may have no order.
        /// </summary>
        public int? Position { get; set; }
    }

    public class MonthlySiteKpiBatchResponseDTO
    {
        public int OrgId { get; set; }
        public DateTime FromMonth { get; set; }
        public DateTime ToMonth { get; set; }
        public List<MonthlySiteKpiSiteDTO> Sites { get; set; }
        public List<MonthlySiteKpiResponseDTO> Kpis { get; set; }
    }

    public class MonthlySiteKpiSiteDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class MonthlySiteKpiResponseDTO
    {
        public int KpiLookupId { get; set; }
        public string KpiLookupName { get; set; }
        /// <summary>
        /// This is a decimal, like each site Count, so fractional values are kept. Nothing here
        /// sums it from Data.
        /// </summary>
        public decimal TotalCount { get; set; }
        public List<MonthlySiteKpiMonthItemDTO> Data { get; set; }
    }

    public class MonthlySiteKpiMonthItemDTO
    {
        public DateTime Month { get; set; }
        /// <summary>
        /// Each value names its SiteId, so it can be matched to the batch's Sites list rather than
        /// relying on list order.
        /// </summary>
        public List<MonthlySiteKpiSiteValueDTO> SiteValues { get; set; }
    }

    public class MonthlySiteKpiSiteValueDTO
    {
        public int SiteId { get; set; }
        public decimal Count { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    // The monthly site KPI report as ExcelHelper.WriteMonthlySiteKpiReportToExcel reads it: the months asked for,
    // the sites (columns), and per KPI the counts of each site per month; PlantKpiDBO is a row of the KPI lookup.

    public class MonthlySiteKpiBatchResponseDTO
    {
        public DateTime FromMonth { get; set; }
        public DateTime ToMonth { get; set; }
        public List<MonthlySiteKpiSiteDTO> Sites { get; set; } = new List<MonthlySiteKpiSiteDTO>();
        public List<MonthlySiteKpiResponseDTO> Kpis { get; set; } = new List<MonthlySiteKpiResponseDTO>();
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
        public decimal TotalCount { get; set; }
        public List<MonthlySiteKpiMonthItemDTO> Data { get; set; } = new List<MonthlySiteKpiMonthItemDTO>();
    }

    public class MonthlySiteKpiMonthItemDTO
    {
        public DateTime Month { get; set; }
        public List<MonthlySiteKpiSiteValueDTO> SiteValues { get; set; } = new List<MonthlySiteKpiSiteValueDTO>();
    }

    public class MonthlySiteKpiSiteValueDTO
    {
        public int SiteId { get; set; }
        public decimal Count { get; set; }
    }

    public class PlantKpiDBO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string Label { get; set; }
        public int? Position { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One employee KPI lookup configured for an organisation: the lookup row joined with the
    /// organisation's active user KPI master config that uses it.
    /// </summary>
    public class UserKpiMasterLookupDBO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? CategoryId { get; set; }
        public int UserKpiMasterConfigId { get; set; }
    }

    /// <summary>
    /// One plant KPI lookup configured for an organisation: the lookup row joined with the
    /// organisation's active plant KPI master config that uses it.
    /// </summary>
    public class PlantKpiMasterLookupDBO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? CategoryId { get; set; }
        public int PlantKpiMasterConfigId { get; set; }
        public int? CreatedBy { get; set; }
    }

    public class EmployeeKpiDTO
    {
        public int KpiMasterLookUpId { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? ModuleCategoryId { get; set; }
        public int KpiMasterConfigId { get; set; }
        public string KpiLookUpDescription { get; set; }
    }

    public class EmployeeKPIConfigDTO
    {
        public List<EmployeeKpiDTO> KPIs { get; set; }
    }

    public class PlantKpiDTO
    {
        public int KpiMasterLookUpId { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? ModuleCategoryId { get; set; }
        public int KpiMasterConfigId { get; set; }
        public string KpiLookUpDescription { get; set; }
    }

    public class PlantKPIConfigDTO
    {
        public List<PlantKpiDTO> KPIs { get; set; }
    }

    /// <summary>
    /// The count of one KPI lookup at one site on one day.
    /// </summary>
    public class DailySiteKpiUpdateItemDTO
    {
        public int KpiLookupId { get; set; }
        public DateTime Date { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// The count of one KPI lookup at one site for one month; Month is the first day of the month.
    /// </summary>
    public class MonthlySiteKpiUpdateItemDTO
    {
        public int SiteId { get; set; }
        public int KpiLookupId { get; set; }
        public DateTime Month { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// The "DailyKpiWindow" page flag of the KPI module: Mode is Rolling, Day, Month or Full;
    /// PreviousDays is the rolling length and Offset the day or month offset.
    /// </summary>
    public class DailyKpiWindowConfig
    {
        public string Mode { get; set; }
        public int PreviousDays { get; set; }
        public int Offset { get; set; }
    }
}

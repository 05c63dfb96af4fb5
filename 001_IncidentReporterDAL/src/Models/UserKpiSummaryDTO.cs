using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserKpiSummaryDTO
    {
        public DateTime EndDate { get; set; }
        public int KpiMasterId { get; set; }
        public string KpiMasterName { get; set; }
        public DateTime StartDate { get; set; }
        public int UserId { get; set; }
        public string UserKpisList { get; set; }
    }
}

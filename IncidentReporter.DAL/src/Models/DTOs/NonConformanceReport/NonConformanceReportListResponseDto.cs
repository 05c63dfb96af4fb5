/*
 * Returns one batch of NonConformanceReport records together with a TotalRecords count that is set
 * separately from the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.NonConformanceReport
{
    public class NonConformanceReportListResponseDto
    {
        public List<NonConformanceReportResponseDto> NonConformanceReportList { get; set; }
        public int TotalRecords { get; set; }
    }
}

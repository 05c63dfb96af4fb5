/*
 * Pairs a list of ReportsV2 response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ReportsV2
{
    public class ReportsV2ListResponseDto
    {
        public List<ReportsV2ResponseDto> ReportsV2List { get; set; }
        public int TotalRecords { get; set; }
    }
}

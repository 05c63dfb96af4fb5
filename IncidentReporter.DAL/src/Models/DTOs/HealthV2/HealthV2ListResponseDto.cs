using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// Response DTO for bulk health fetch with pagination
    /// </summary>
    public class HealthV2ListResponseDto
    {
        /// <summary>
        /// TotalRecords counts all matches, not just the rows in HealthList.
        /// </summary>
        public List<HealthV2ResponseDto> HealthList { get; set; }
        public int TotalRecords { get; set; }
    }
}

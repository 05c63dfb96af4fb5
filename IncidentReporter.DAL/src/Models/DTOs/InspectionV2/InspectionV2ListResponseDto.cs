using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// DTO for InspectionV2 list response.
    /// </summary>
    public class InspectionV2ListResponseDto
    {
        /// <summary>
        /// Gets or sets the list of inspection records.
        /// </summary>
        public List<InspectionV2ResponseDto> InspectionList { get; set; }

        /// <summary>
        /// Gets or sets the total number of inspection records.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}

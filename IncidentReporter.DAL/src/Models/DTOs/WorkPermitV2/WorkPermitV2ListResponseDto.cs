using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for WorkPermit V2 list response.
    /// </summary>
    public class WorkPermitV2ListResponseDto
    {
        /// <summary>Gets or sets the list of work permit records.</summary>
        public List<WorkPermitV2ResponseDto> WorkPermitList { get; set; }

        /// <summary>Gets or sets the total number of work permit records.</summary>
        public int TotalRecords { get; set; }
    }
}

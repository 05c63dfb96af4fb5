using System;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for getting the active WorkPermitV2 date.
    /// </summary>
    public class ActiveWorkPermitV2DateDto
    {
        /// <summary>Gets or sets the creation date time.</summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>Gets or sets the permit start date.</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Gets or sets the permit end date.</summary>
        public DateTime EndDate { get; set; }
    }
}

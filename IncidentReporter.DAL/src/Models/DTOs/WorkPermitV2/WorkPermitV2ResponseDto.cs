namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for WorkPermit V2 detail, search, and bulk response.
    /// Inherits the common fields from BaseWorkPermitV2ResponseDto and adds dynamic checks/action payloads.
    /// </summary>
    public class WorkPermitV2ResponseDto : BaseWorkPermitV2ResponseDto
    {
        /// <summary>Gets or sets the work permit initiation form and field values as JSON.</summary>
        public dynamic Checks { get; set; }

        /// <summary>Gets or sets the available actions and section move permissions.</summary>
        public dynamic ActionChecks { get; set; }

        /// <summary>Gets or sets the visible columns and status configuration for list pages.</summary>
        public dynamic ListPageChecks { get; set; }
    }
}

namespace IncidentReporter.DAL.Models.DTOs.VisitorManagement
{
    /// <summary>
    /// DTO for Visitor Management detail, search, and bulk response.
    /// Inherits common fields from BaseVisitorManagementResponseDto.
    /// </summary>
    public class VisitorManagementResponseDto : BaseVisitorManagementResponseDto
    {
        /// <summary>
        /// Contains Visitor Management form and field values as JSON.
        /// </summary>
        public dynamic Checks { get; set; }
    }
}

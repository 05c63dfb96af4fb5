namespace IncidentReporter.DAL.Models.DTOs.VisitorManagement
{
    /// <summary>
    /// DTO containing VM site and organisation context.
    /// </summary>
    public class VisitorSiteInfoDto
    {
        /// <summary>
        /// Visitor Management record ID.
        /// </summary>
        public int VisitorManagementId { get; set; }

        /// <summary>
        /// Site ID this VM belongs to.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Organisation ID.
        /// </summary>
        public int OrgId { get; set; }
    }
}

/*
 * The organisation level and the per-site rows in SiteData carry the same eight lists of closed,
 * approved, completed and due items.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Aggregate data structure for organization-wide weekly summary
    /// </summary>
    public class OrganisationSummaryData
    {
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Sites lists the organisation's locations, while SiteData holds the per-site item lists;
        /// they are separate lists, and nothing here ties their entries together.
        /// </summary>
        public List<IncidentLocationDBO> Sites { get; set; }
        public List<IncidentDBO> SafetyAlertsClosed { get; set; }
        public List<TaskByIdDTO> ActionTrackersClosed { get; set; }
        public List<InspectionResponseDBO> InspectionsApproved { get; set; }
        public List<MocDBO> MOCsApproved { get; set; }
        public List<RiskAssessmentResponseDTO> HIRAsApproved { get; set; }
        public List<CourseBatchesDBO> TrainingCompleted { get; set; }
        /// <summary>
        /// The due lists sit beside the closed and approved ones and reuse the same task and
        /// inspection types.
        /// </summary>
        public List<TaskByIdDTO> ActionTrackersDue { get; set; }
        public List<InspectionResponseDBO> InspectionsDue { get; set; }
        public List<SiteSummaryData> SiteData { get; set; }
    }

    /// <summary>
    /// Per-site summary data for organization-wide weekly email
    /// </summary>
    public class SiteSummaryData
    {
        /// <summary>
        /// Each site row repeats the organisation-level list names and types, and adds its own site
        /// id, site name and location name.
        /// </summary>
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string LocationName { get; set; }
        public List<IncidentDBO> SafetyAlertsClosed { get; set; }
        public List<TaskByIdDTO> ActionTrackersClosed { get; set; }
        public List<InspectionResponseDBO> InspectionsApproved { get; set; }
        public List<MocDBO> MOCsApproved { get; set; }
        public List<RiskAssessmentResponseDTO> HIRAsApproved { get; set; }
        public List<CourseBatchesDBO> TrainingCompleted { get; set; }
        public List<TaskByIdDTO> ActionTrackersDue { get; set; }
        public List<InspectionResponseDBO> InspectionsDue { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InspectionAssignedToUser
    {
        public int AssignedToUserId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int InspectionId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
    }

    public class InspectionCountDTO
    {
        public int Count { get; set; }
        public DateTime InspectionDate { get; set; }
        public int SiteId { get; set; }
    }

    public class InspectionDashboardCountsDTO
    {
    }

    public class InspectionReminderNotificationDBO
    {
    }

    public class InspectionReminderResponseDTO
    {
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string SiteName { get; set; }
        public string TypeName { get; set; }
        public string Uid { get; set; }
    }

    public class InspectionReminderStatusDBO
    {
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int InspectionId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime TriggeredOn { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class InspectionStatusGroupCountDTO
    {
    }

    public class InspectionTypeAssetTypeMappingDTO
    {
        public int AssetTypeId { get; set; }
        public int CreatedBy { get; set; }
        public int InspectionTypeId { get; set; }
    }

    public class MultiSiteInspectionDashboardCountsDTO
    {
        public InspectionDashboardCountsDTO Counts { get; set; }
    }
}

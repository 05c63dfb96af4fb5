/*
 * Row shapes for weekly reminder listings of audits, PSSR records and training batches, each with
 * its organisation and creation time, and with site and person names carried as text beside the
 * ids.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditWeeklyReminderDTO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public string SiteName { get; set; }
        public string TypeName { get; set; }
        public string CreatedByName { get; set; }
    }

    /// <summary>
    /// Like the audit row, but it names the initiator and carries MocUid in place of a type name.
    /// </summary>
    public class PssrWeeklyReminderDTO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public string SiteName { get; set; }
        public string MocUid { get; set; }
        public string InitiatedByName { get; set; }
    }

    /// <summary>
    /// One training batch row: the batch status and the participant status sit side by side, and
    /// SiteIds is a list while SiteNames is a single string.
    /// </summary>
    public class WeeklyReminderReportTrainingDTO
    {
        public int BatchId { get; set; }
        public CourseBatchStatus BatchStatus { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsOnlineTraining { get; set; }
        public int OrganisationId { get; set; }
        public ParticipantCourseStatus ParticipantStatus { get; set; }
        public List<int> SiteIds { get; set; }
        public string SiteNames { get; set; }
    }
}

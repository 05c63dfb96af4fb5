/*
 * Holds one MOC for a weekly reminder report: its ids and uid, organisation, category, site and
 * status with their names, who created it and when, and its approvers.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;

    public class WeeklyReminderReportMocDTO
    {
        public int MocId { get; set; }
        public string MocUid { get; set; }
        public int OrganisationId { get; set; }
        public int CategoryId { get; set; }
        public string CategoyName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Approvers are a list of response objects, not ids, so each entry carries its own
        /// details.
        /// </summary>
        public List<MocApproverResponseDTO> Approvers { get; set; }
    }
}

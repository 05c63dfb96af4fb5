/*
 * Gathers the details of one safety alert: config checks and transition history as raw strings,
 * type, category, organisation, site and people names, dates, report number, attachments and a
 * user id to name lookup.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class SafetyAlertDetailsDBO
    {
        public string ConfigChecks { get; set; }
        public string TransitionHistory { get; set; }
        public string SafetyAlertType { get; set; }
        public int CategoryId { get; set; }
        public int OrganisationId { get; set; }
        public string SiteName { get; set; }
        public string RaisedByName { get; set; }
        public string StatusName { get; set; }
        /// <summary>
        /// Uid is a nullable Guid here, while SafetyAlertsDbo holds its Uid as a string.
        /// </summary>
        public Guid? Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string ReportNo { get; set; }
        public DateTime? DateObservedIdentified { get; set; }
        /// <summary>
        /// Time is text, held apart from the nullable DateObservedIdentified date.
        /// </summary>
        public string Time { get; set; }
        public string ProjectSite { get; set; }
        public string OrganisationName { get; set; }
        public int AlertId { get; set; }
        public DateTime? DueDate { get; set; }
        public string AssignedToName { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public string ReportedByMobileNumber { get; set; }
        public List<SafetyAlertAttachmentDBO> Attachments { get; set; }
        public Dictionary<int, string> UserIdNameMap { get; set; }
    }
}

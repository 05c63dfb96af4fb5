/*
 * Wraps the export details of one work permit in a Details property, the only member of the outer
 * class. The details hold config checks and transition history as raw text, ids and names for
 * organisation, site, initiator and status, dates, category ids with a category name string, and a
 * map from user id to name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitV2ExportDBO
    {
        public WorkPermitV2ExportDetailsDBO Details { get; set; }
    }

    public class WorkPermitV2ExportDetailsDBO
    {
        public string ConfigChecks { get; set; }
        public string TransitionHistory { get; set; }
        public int WorkPermitId { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// StartDate and EndDate are not nullable, unlike DueDate, so they read DateTime.MinValue
        /// when unset.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int WorkPermitStatusId { get; set; }
        public string WorkPermitStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public List<int> CategoryIds { get; set; }
        public string CategoryNameString { get; set; }
        /// <summary>
        /// Names are looked up by user id, and the dictionary indexer throws KeyNotFoundException
        /// for an id that is not in the map.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; }
    }
}

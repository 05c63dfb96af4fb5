/*
 * Holds one activities record's columns: its state name and type id, category, site, organisation,
 * record status and audit fields.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ActivitiesDbo
    {
        public string ActivitiesState { get; set; }
        /// <summary>
        /// ActivitiesStateTypeId is a plain int, unlike the nullable state type id on action
        /// trackers.
        /// </summary>
        public int ActivitiesStateTypeId { get; set; }
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
    }
}

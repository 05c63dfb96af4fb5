/*
 * Row shapes for customer complaints. They cover assignee and check rows for one complaint,
 * configurations owned by an organisation, and the sites each configuration applies to. All share
 * creator, modifier, timestamp and RecordStatus audit fields.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Has no Id property; a row holds a complaint id with the user it is assigned to.
    /// </summary>
    public class CustomerComplaintAssigneesDbo
    {
        public int AssignedTo { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CustomerComplaintId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Checks is one string per row, tied to a complaint id, with no Id property.
    /// </summary>
    public class CustomerComplaintChecksDbo
    {
        public string Checks { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CustomerComplaintId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class CustomerComplaintConfigurationsDbo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The whole configuration is kept in one string next to its name.
        /// </summary>
        public string Configuration { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class CustomerComplaintConfigurationsSitesDbo
    {
        /// <summary>
        /// Holds a configuration's id, with one row per site the configuration applies to.
        /// </summary>
        public int ConfigurationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
    }
}

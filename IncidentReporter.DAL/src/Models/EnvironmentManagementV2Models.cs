/*
 * An environment management record and its checks. The record holds the site, category, uid and
 * current state, and a separate row keyed by EnvironmentManagementId keeps the checks and the
 * transition history as strings. Both rows carry an organisation id, audit fields and
 * RecordStatus.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class EnvironmentManagementChecksV2Dbo
    {
        public int EnvironmentManagementId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string TransitionHistory { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
    }

    public class EnvironmentManagementV2Dbo
    {
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// The state is kept both as text and as a state type id.
        /// </summary>
        public string EnvironmentManagementState { get; set; }
        public int EnvironmentManagementStateTypeId { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
    }
}

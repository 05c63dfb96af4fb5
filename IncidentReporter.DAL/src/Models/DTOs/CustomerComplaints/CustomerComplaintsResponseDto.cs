/*
 * Returns one customer complaint in detail. It repeats the fields of
 * BaseCustomerComplaintsResponseDto instead of inheriting them, and then adds checks and
 * assignees. A field added to one of the two types must therefore be added to the other by hand.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CustomerComplaintsResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int ConfigurationId { get; set; }
        public string Uid { get; set; }
        public string ComplaintState { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string ConfigurationName { get; set; }
        /// <summary>
        /// Checks holds raw text and ChecksJson holds a JToken; neither is marked JsonIgnore, so
        /// Newtonsoft serialization writes both.
        /// </summary>
        public string Checks { get; set; }
        public JToken ChecksJson { get; set; }
        public List<CustomerComplaintAssignedUsersDto> AssignedTo { get; set; }
    }

    public class CustomerComplaintAssignedUsersDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}

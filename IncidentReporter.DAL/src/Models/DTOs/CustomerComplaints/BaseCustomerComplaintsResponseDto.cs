/*
 * Shapes customer complaint rows for a listing: one type holds a complaint's summary fields, and
 * the other wraps a list of them together with a count.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class BaseCustomerComplaintsResponseDto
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
    }

    public class GetCustomerComplaintsListDto
    {
        /// <summary>
        /// The full namespace is written out because the file does not import
        /// System.Collections.Generic; the list starts as null, not empty.
        /// </summary>
        public System.Collections.Generic.List<BaseCustomerComplaintsResponseDto> CustomerComplaints { get; set; }
        /// <summary>
        /// Set on its own; nothing here derives it from the length of CustomerComplaints.
        /// </summary>
        public int RecordCount { get; set; }
    }
}

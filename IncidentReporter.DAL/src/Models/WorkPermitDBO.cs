/*
 * Holds a full permit row with ids, status, schedule, check JSON and closure checks. It also
 * carries display names for site, department, category, status and project.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string StatusDescription { get; set; }
        public RecordStatus Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// SiteId is nullable here but a plain int in WorkPermitRequestDBO.
        /// </summary>
        public int? SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        /// <summary>
        /// CategoryIds is a list while CategoryName is a single string, and this class does not
        /// build one from the other.
        /// </summary>
        public List<int> CategoryIds { get; set; }
        public int InitiatedBy { get; set; }
        public int WorkPermitStatusId { get; set; }
        public string ChecksJson { get; set; }
        public bool ExcludeStatus { get; set; }
        public string InitiatedByName { get; set; }
        public int IsOnline { get; set; }
        public int? ShiftId { get; set; }
        /// <summary>
        /// Unlike in the request DTOs, these are not nullable, so an unset date reads as
        /// DateTime.MinValue and an unset time as TimeSpan.Zero.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string SiteName { get; set; }
        public string DepartmentName { get; set; }
        public string CategoryName { get; set; }
        public DateTime? DueDate { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set; }
        public string Description { get; set; }
        public string Contractor { get; set; }
        /// <summary>
        /// Closure checks are held both as text and as a JToken, and nothing here keeps them in
        /// step.
        /// </summary>
        public string StringWorkPermitClosureChecks { get; set; }
        public JToken WorkPermitClosureChecks { get; set; }
        public int? DepartmentInchargeId { get; set; }
        public string WorkPermitStatusName { get; set; }
        public int? CompanyId { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        /// <summary>
        /// A nullable bool, which gives three states: null, false and true.
        /// </summary>
        public bool? IsApproved { get; set; }
    }
}

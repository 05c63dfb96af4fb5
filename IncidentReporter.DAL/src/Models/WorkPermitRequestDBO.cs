/*
 * Holds a permit's stored request fields and audit data. WorkPermitResponseDTO extends it with
 * names, approvers and checks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitRequestDBO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int? DepartmentInchargeId { get; set; }
        /// <summary>
        /// CategoryIds is a list, so one permit can carry several categories.
        /// </summary>
        public List<int> CategoryIds { get; set; }
        public int InitiatedBy { get; set; }
        public int WorkPermitStatusId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// A list of name strings, kept separate from the approver records in
        /// WorkPermitApproverDBO.
        /// </summary>
        public List<string> ApproverNamesList { get; set; }
        public string Description { get; set; }
        public int? ProjectId { get; set; }
    }
}

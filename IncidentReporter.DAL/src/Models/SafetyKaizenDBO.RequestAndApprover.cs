/*
 * Row shapes for a SafetyKaizen request and its approvers. The request holds site, department,
 * category, initiator and status ids with audit fields, plus a list of approver names for display.
 * Each approver row carries a SafetyKaizenId, an optional role id, its sequence and level, and
 * display names for the user and role.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenRequestDBO
    {
        public int Id {get;set;}
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId {get;set;}
        public string Location {get;set;}
        public int DepartmentId {get;set;}
        public int CategoryId {get;set;}
        public int InitiatedBy {get;set;}
        public int SafetyKaizenStatusId {get;set;}
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Non-nullable, unlike DueDate, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status {get;set;}

        public DateTime? DueDate {get;set;}

        public List<string> ApproverNamesList {get;set;}
        public string Description {get;set;}
    }

    public class SafetyKaizenApproverDBO
    {
        public int Id {get;set;}
        public int SafetyKaizenId {get;set;}
        public int? MimetoRoleId {get;set;}
        public int UserId {get;set;}
        public int SafetyKaizenStatusId {get;set;}
        public DateTime? ActionDate {get;set;}
        /// <summary>
        /// Defaults to false, so a newly built approver row starts unapproved.
        /// </summary>
        public bool IsApproved {get;set;} = false;
        public int Sequence {get;set;}
        public SafetyKaizenApproverLevel SafetyKaizenApproverLevel {get;set;}

        /// <summary>
        /// Text form of the level kept beside the enum; nothing here keeps the two in step.
        /// </summary>
        public string SafetyKaizenApproverLevelString {get;set;}

        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status {get;set;}
        public string UserName {get;set;}
        public string MimetoRoleName {get;set;}
    }
}

/*
 * Shapes a permit for output by extending WorkPermitRequestDBO with display names, approvers,
 * clarifications, company users, schedule, reminders, extensions and checks. Checks come both as a
 * loose object and as the typed WorkPermitCheckConfig, and each approver row carries its
 * clarification counts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitResponseDTO : WorkPermitRequestDBO
    {
        public string CategoryNameString { get; set; }
        /// <summary>
        /// CategoryNames and CategoryNameString hold the same kind of data, one as a list and one
        /// as a single string, and each is set independently.
        /// </summary>
        public List<string> CategoryNames { get; set; }
        public string WorkPermitStatusName { get; set; }
        public string InitiatedByName { get; set; }
        public string DepartmentName { get; set; }
        public string SiteName { get; set; }
        public string ProjectName { get; set; }
        public List<WorkPermitApproverResponseDTO> Approvers { get; set; }
        public object Checks { get; set; }
        public string WorkPermitStatusPastTenseName { get; set; }
        /// <summary>
        /// PendingWithList and PendingWith likewise pair a list with a single string.
        /// </summary>
        public List<string> PendingWithList { get; set; }
        public string PendingWith { get; set; }
        public List<WorkPermitClarificationListDTO> WorkPermitClarifications { get; set; }
        public List<WorkPermitCompanyUsersDTO> WorkPermitCompanyUsers { get; set; }
        public int IsOnline { get; set; }
        public int? ShiftId { get; set; }
        public string ShiftName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public List<WorkPermitReminderDTO> WorkPermitReminders { get; set; }
        public string Contractor { get; set; }
        /// <summary>
        /// A list of JTokens here, while the DBOs and the update request hold a single JToken plus
        /// a string.
        /// </summary>
        public List<JToken> WorkPermitClosureChecks { get; set; }
        public List<WorkPermitExtensionResponseDTO> Extensions { get; set; }
        public WorkPermitCheckConfig ChecksConfig { get; set; }
        public int WorkPermitStatusPosition { get; set; }
        public bool? IsApproved { get; set; }
    }



    public class WorkPermitApproverResponseDTO
    {
        public int Id { get; set; }
        public int? MimetoRoleId { get; set; }
        public string MimetoRoleName { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Nullable here, though WorkPermitApproverDBO holds WorkPermitStatusId as a plain int.
        /// </summary>
        public int? WorkPermitStatusId { get; set; }
        public string UserName { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public ApproverLevel ApproverLevel { get; set; }
        public WorkPermitApproverStatus ApproverStatus { get; set; }
        public int TotalClarifications { get; set; }
        /// <summary>
        /// These are two independent counts, and this class does not compute PendingClarifications
        /// from TotalClarifications.
        /// </summary>
        public int PendingClarifications { get; set; }
        public DateTime? ApprovedOn { get; set; }   
    }
}

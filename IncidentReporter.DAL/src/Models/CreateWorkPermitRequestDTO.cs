/*
 * Carries the fields for creating a work permit, such as site, categories, approvers, schedule,
 * checks JSON and company users, on top of BaseRequestDTO.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CreateWorkPermitRequestDTO : BaseRequestDTO
    {
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int? DepartmentInchargeId { get; set; }
        public List<int> CategoryIds { get; set; }
        [Required]
        public int WorkPermitStatusId { get; set; }
        public List<WorkPermitApproverRequestDTO> Approvers { get; set; }
        /// <summary>
        /// JToken keeps the checks as raw JSON of any shape, without binding them to a typed model.
        /// </summary>
        public JToken Checks { get; set; }
        public int IsOnline { get; set; }
        public int? ShiftId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Times are kept apart from dates, and each is nullable on its own.
        /// </summary>
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// new hides the base member, as it also does for CompanyId. Code that holds this object as
        /// BaseRequestDTO reads the base property, not this one.
        /// </summary>
        public new string Description { get; set; }
        public List<WorkPermitCompanyUsersDTO> WorkPermitCompanyUsers { get; set; }
        public List<WorkPermitReminderDBO> RemindersConfig { get; set; }
        public string Contractor { get; set; }
        public new int? CompanyId { get; set; }
        public int? ProjectId { get; set; }
    }
}

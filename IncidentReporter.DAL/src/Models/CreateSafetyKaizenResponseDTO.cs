/*
 * Response shape that extends SafetyKaizenRequestDBO with display names, an approver list, checks
 * of any type, an optional due date and pending-with details.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CreateSafetyKaizenResponseDTO : SafetyKaizenRequestDBO
    {
        public string CategoryName { get; set; }
        public string SafetyKaizenStatusName { get; set; }
        public string InitiatedByName { get; set; }
        public string DepartmentName { get; set; }
        public string SiteName { get; set; }
        public List<SafetyKaizenApproverResponseDTO> Approvers { get; set; }
        /// <summary>
        /// Typed as object, so it can hold any value, such as a JSON token or a plain string.
        /// </summary>
        public object Checks { get; set; }
        public DateTime? DueDate { get; set; }
        public string SafetyKaizenStatusPastTenseName { get; set; }
        public List<string> PendingWithList { get; set; }
        public string PendingWith { get; set; }
        /// <summary>
        /// The new modifier hides any inherited Description, so code holding a
        /// SafetyKaizenRequestDBO reference reads the base member instead.
        /// </summary>
        public new string Description { get; set; }
    }
}

/*
 * Request to save risk assessment checks as a JSON object, with an optional due date and optional
 * reminders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class UpdateRiskAssessmentChecksDTO
    {
        /// <summary>
        /// Validation fails with RISK_ASSESSMENT_CHECKS_REQUIRED when the checks object is missing.
        /// </summary>
        [Required(ErrorMessage = "RISK_ASSESSMENT_CHECKS_REQUIRED")]
        public JObject? RiskAssessmentChecks { get; set; }
        public DateTime? DueDate { get; set; }
        public  List<RiskAssessmentReminderDBO>? RemindersConfig { get; set; }
    }

}

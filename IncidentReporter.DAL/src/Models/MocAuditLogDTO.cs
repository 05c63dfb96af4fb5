/*
 * Plain settable properties carrying text fields and an optional due date, with no logic or
 * validation.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class MocAuditLogDTO
    {
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string SiteName { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Nullable, so an unset due date stays null rather than defaulting to DateTime.MinValue.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string Description { get; set; }
    }
}

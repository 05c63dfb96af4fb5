/*
 * Carries one work permit audit log record as plain, settable string properties with no logic or
 * validation of their own.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogWorkPermitDTO
    {
        /// <summary>
        /// Like every property here, it stays null until assigned.
        /// </summary>
        public string Uid { get; set; }
        public string SiteName { get; set; }
        public string Location { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string WorkPermitStatusName { get; set; }
        public string InitiatedByName { get; set; }
        public string Description { get; set; }
        public string DepartmentIncharge { get; set; }
    }
}

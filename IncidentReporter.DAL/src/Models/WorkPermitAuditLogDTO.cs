/*
 * Summarises a work permit for an audit log: location, category, department and its in-charge,
 * site, description and an optional due date.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitAuditLogDTO
    {
        public string Location { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string DepartmentIncharge { get; set; }
        public DateTime? DueDate { get; set; }
        public string SiteName { get; set; }
        public string Description { get; set; }
    }
}

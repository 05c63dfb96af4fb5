/*
 * Flattens one work permit into fields for an audit log entry: site, department, permit type,
 * contractor, requester, shift, dates and times, approvers, status, description and location.
 * Dates, times and approvers are strings, so any formatting must happen before values are placed
 * here.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogWorkPermitDto
    {
        public string Uid { get; set; }
        public string SiteName { get; set; }
        public string Department { get; set; }
        public string DepartmentIncharge { get; set; }
        public string TypeOfPermit { get; set; }
        public string Contractor { get; set; }
        public string NameOfRequestor { get; set; }
        public string Shift { get; set; }
        public string WorkPermitDateStart { get; set; }
        public string WorkPermitDateEnd { get; set; }
        public string WorkPermitTimeStart { get; set; }
        public string WorkPermitTimeEnd { get; set; }
        /// <summary>
        /// IsManualPtw is the only field that is not a string.
        /// </summary>
        public bool IsManualPtw { get; set; }
        public string Approvers { get; set; }
        public string Status { get; set; } 
        public string Description { get; set; } 
        public string Location { get; set; } 
    }
}

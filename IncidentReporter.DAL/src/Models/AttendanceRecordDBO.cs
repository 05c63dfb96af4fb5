/*
 * A joined attendance row that carries user and site names, and an export filter that extends the
 * attendance list filter.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AttendanceDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckInComment { get; set; }
        public string CheckOutComment { get; set; }
        public int? Duration { get; set; }
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }
        /// <summary>
        /// SessionStatus is a string here, unlike the SessionStatus enum on AttendanceRecordDBO.
        /// </summary>
        public string GeofenceConfig { get; set; }
        public string SessionStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }

        /// <summary>
        /// Exact, case-sensitive match: only "COMPLETED" maps to "Completed"; any other value,
        /// including null, "completed" or an unknown status, maps to "In Progress".
        /// </summary>
        public string GetFormattedSessionStatus()
        {
            return SessionStatus == "COMPLETED" ? "Completed" : "In Progress";
        }
    }

    /// <summary>
    /// Inherits every attendance filter field and adds Column, a list of column names for the
    /// export.
    /// </summary>
    public class ExportAttendanceFilter : AttendanceFilterParam
    {
        public List<string> Column { get; set; }
    }
}

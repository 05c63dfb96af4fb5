/*
 * Carries the fields for creating one visitor attendance entry: check-in and check-out times,
 * comments, photos and coordinates, plus session state and audit ids.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CreateVisitorAttendanceDTO
    {
        public int VisitorId { get; set; }
        public ActionType AttendanceStatus { get; set; }
        public int? SiteId { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckInComment { get; set; }
        public string CheckOutComment { get; set; }
        /// <summary>
        /// Coordinates are nullable decimals, so a missing reading stays null instead of becoming
        /// 0.
        /// </summary>
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }
        /// <summary>
        /// A general Latitude/Longitude pair sits beside the check-in and check-out pairs, and
        /// nothing here keeps them in step.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        public SessionStatus SessionStatus { get; set; }
        public int CreatedBy { get; set; }
        public int UpdatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
    }
}

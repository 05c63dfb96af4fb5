/*
 * Holds one OTP for a mobile number with its country code, along with its creation and expiry
 * times, its status and a disable duration in minutes.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class OtpDBO
    {
        public int? Id { get; set; }
        public string CountryCode { get; set; }
        public string Otp { get; set; }
        public string MobileNumber { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ExpiryTime { get; set; }
        public RecordStatus? Status { get; set; }
        public int? OtpDisableDurationInMinutes { get; set; }        
    }
}

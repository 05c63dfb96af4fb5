/*
 * Validates the phone number for an OTP request. The derived type inherits those rules and also
 * requires Otp.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class VisitorOtpDTO
    {
        [Required(ErrorMessage = "COUNTRY_CODE_REQUIRED")]
        public string CountryCode { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only strings, and a 21-character number
        /// fails the length check.
        /// </summary>
        [Required(ErrorMessage = "VISITOR_MOBILE_NUMBER_IS_REQUIRED")]
        [StringLength(20, ErrorMessage = "MOBILE_NUMBER_MAX_LENGTH_EXCEEDED")]
        public string MobileNumber { get; set; }
    }

    public class VisitoOtpVerificationDTO : VisitorOtpDTO
    {
        [Required(ErrorMessage = "OTP_REQUIRED")]
        public string Otp { get; set; }
    }

}

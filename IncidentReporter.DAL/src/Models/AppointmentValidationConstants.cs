/*
 * Length limits for appointment mobile number, country code, name and purpose. As compile-time
 * constants they can be used in attribute arguments.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Constants for appointment field validation
    /// </summary>
    public static class AppointmentValidationConstants
    {
        public const int MobileNumberMaxLength = 15;
        public const int CountryCodeMaxLength = 10;
        public const int NameMaxLength = 50;
        public const int AppointmentPurposeMaxLength = 500;
    }
}

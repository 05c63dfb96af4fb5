/*
 * Plain data holders for appointment scheduling: booking settings per organisation and location,
 * booked appointments, slot availability and an organisation's booking window. They hold no logic.
 * The length limits on AppointmentDBO take effect only when DataAnnotations validation is run over
 * an instance. Every value type in the settings and appointment records is nullable, so an absent
 * column or field stays null rather than becoming zero.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Model for Appointment Setting DBO, represents records in t_appointmentsetting_master
    /// </summary>
    public class AppointmentSettingDBO
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int? AppointmentsLimitPerSlot { get; set; }
        public int? SlotDuration { get; set; }
        public bool? AutoApproval { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? WorkingDays { get; set; }
        public int? LocationId { get; set; }
        public string LocationName { get; set; }
    }

    /// <summary>
    /// Model for Appointment DBO, represents records in t_appointment table
    /// </summary>
    public class AppointmentDBO
    {
        public long? Id { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// StringLength counts characters and treats null and empty as valid, so a missing number
        /// passes; a longer one fails with this message key rather than a readable sentence.
        /// </summary>
        [StringLength(15, ErrorMessage = "MOBILE_NUMBER_MAX_LENGTH_EXCEEDED")]
        public string MobileNumber { get; set; }

        [StringLength(10, ErrorMessage = "COUNTRY_CODE_MAX_LENGTH_EXCEEDED")]
        public string CountryCode { get; set; }

        public int? CountryID { get; set; }
        public int? OrganisationId { get; set; }
        public DateTime? AppointmentStartTime { get; set; }
        public DateTime? AppointmentEndTime { get; set; }
        /// <summary>
        /// Nullable, so a record read without a status stays null instead of silently taking the
        /// enum's zero member.
        /// </summary>
        public AppointmentApprovalStatus? ApprovalStatus { get; set; }

        [StringLength(50, ErrorMessage = "NAME_MAX_LENGTH_EXCEEDED")]
        public string UserName { get; set; }
        public string OrganisationName { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }

        [StringLength(500, ErrorMessage = "APPOINTMENT_PURPOSE_MAX_LENGTH_EXCEEDED")]
        public string Purpose { get; set; }
        public int? IncidentId { get; set; }
        public string IncidentUid { get; set; }

        public int? LocationId { get; set; }
        public string LocationName { get; set; }
    }

    //Get Slots
    public class AvailableSlotsDBO
    {

        /// <summary>
        /// Unlike the nullable settings fields, these TimeSpans are not nullable, so a slot whose
        /// source leaves them unset reads as zero (midnight) instead of null.
        /// </summary>
        public TimeSpan SlotStartTime { get; set; }

        public TimeSpan SlotEndTime { get; set; }

        public bool Availability { get; set; }

    }

    //Get organisation timings
    public class OrganisationAppointmentTimingsDBO
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int? SlotDuration { get; set; }
        public int? AppointmentsLimitPerSlot { get; set; }
    }
}

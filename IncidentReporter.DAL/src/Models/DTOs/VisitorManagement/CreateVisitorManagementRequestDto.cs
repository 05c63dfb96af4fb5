using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.VisitorManagement
{
    /// <summary>
    /// DTO for creating a new Visitor Management record.
    /// </summary>
    public class CreateVisitorManagementRequestDto
    {
        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the category identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the visitor management checks as JSON.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Gets or sets the start trigger that initiated this record.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        /// <summary>
        /// Gets or sets the actor context values.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }

    /// <summary>
    /// DTO for gate OTP verification request.
    /// </summary>
    public class GateVerifyOtpRequestDto
    {
        /// <summary>
        /// Gets or sets the OTP.
        /// </summary>
        [Required]
        public string Otp { get; set; }
    }
}

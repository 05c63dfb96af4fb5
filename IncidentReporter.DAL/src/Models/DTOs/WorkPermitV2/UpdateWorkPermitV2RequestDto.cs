using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for updating an existing WorkPermit V2 record.
    /// </summary>
    public class UpdateWorkPermitV2RequestDto
    {
        /// <summary>Gets or sets the site identifier.</summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        /// <summary>Gets or sets the category identifiers (multi-select).</summary>
        [Required(ErrorMessage = "Field is required")]
        public List<int> CategoryIds { get; set; }

        /// <summary>Gets or sets the work permit checks as JSON.</summary>
        public JToken Checks { get; set; }

        /// <summary>Gets or sets the due date of the permit.</summary>
        public DateTime? DueDate { get; set; }

        /// <summary>Gets or sets the trigger/action event that triggered this update.</summary>
        public string Trigger { get; set; }

        /// <summary>Gets or sets the comments.</summary>
        public string Comments { get; set; }

        /// <summary>Gets or sets the actor context values.</summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}

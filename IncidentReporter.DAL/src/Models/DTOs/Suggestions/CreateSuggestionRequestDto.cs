/*
 * Input for submitting a suggestion, with length limits set by data annotations: name 150, phone
 * number 50, department and site 150 each, and suggestion 4000.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Suggestions
{
    public class CreateSuggestionRequestDto
    {
        /// <summary>
        /// Required rejects null, empty or whitespace-only strings; Department and Site carry no
        /// Required, so they may be left out.
        /// </summary>
        [Required]
        [StringLength(150, ErrorMessage = "Name cannot exceed 150 characters.")]
        public string Name { get; set; }

        [Required]
        [StringLength(50, ErrorMessage = "Phone number cannot exceed 50 characters.")]
        public string PhoneNumber { get; set; }

        [StringLength(150, ErrorMessage = "Department cannot exceed 150 characters.")]
        public string Department { get; set; }

        [StringLength(150, ErrorMessage = "Site cannot exceed 150 characters.")]
        public string Site { get; set; }

        [Required(ErrorMessage = "Suggestion is required.")]
        [StringLength(4000, ErrorMessage = "Suggestion cannot exceed 4000 characters.")]
        public string Suggestion { get; set; }
    }
}

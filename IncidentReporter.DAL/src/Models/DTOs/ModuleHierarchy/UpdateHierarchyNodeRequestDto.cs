/*
 * Carries a partial update to a hierarchy node; each nullable field stays null when it is not
 * sent.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    public class UpdateHierarchyNodeRequestDto
    {
        [MaxLength(150, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public int? ChildLevelId { get; set; }

        public bool? IsActive { get; set; }

        /// <summary>
        /// Defaults to false when omitted, unlike the nullable fields above.
        /// </summary>
        public bool Confirm { get; set; }
    }
}

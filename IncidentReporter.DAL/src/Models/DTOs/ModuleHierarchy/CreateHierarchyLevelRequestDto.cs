/*
 * Carries the input for creating a hierarchy level: a required name of up to 100 characters, an
 * optional source and a root flag.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    public class CreateHierarchyLevelRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(100, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        /// <summary>
        /// A nullable enum, so leaving it out gives null rather than the enum's first member.
        /// </summary>
        public HierarchySourceType? SourceType { get; set; }

        public string SourceKey { get; set; }

        public int? SourceModuleId { get; set; }

        public bool IsRoot { get; set; }
    }
}

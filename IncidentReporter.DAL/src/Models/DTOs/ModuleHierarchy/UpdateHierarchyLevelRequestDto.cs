/*
 * Carries a partial update to a hierarchy level, where a null Name, IsRoot or IsActive means that
 * field was not sent.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    public class UpdateHierarchyLevelRequestDto
    {
        [MaxLength(100, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public bool? IsRoot { get; set; }

        public bool? IsActive { get; set; }

        /// <summary>
        /// A plain bool, so it reads false unless the caller sends true.
        /// </summary>
        public bool Confirm { get; set; }
    }
}

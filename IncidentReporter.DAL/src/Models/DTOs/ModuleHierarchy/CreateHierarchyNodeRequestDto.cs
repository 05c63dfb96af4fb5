/*
 * Carries the input for creating a hierarchy node; no field is required.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    public class CreateHierarchyNodeRequestDto
    {
        public int? ParentNodeId { get; set; }

        /// <summary>
        /// MaxLength lets a null name through and rejects any name over 150 characters.
        /// </summary>
        [MaxLength(150, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public int? SourceRecordId { get; set; }
    }
}

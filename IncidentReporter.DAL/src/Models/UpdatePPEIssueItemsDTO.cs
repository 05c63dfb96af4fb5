/*
 * Request payload naming a PPE issue, who collected and returned it, its updated items, and
 * attachment ids to delete.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class UpdatePPEIssueItemsDTO
    {
        public int PPEIssueId { get; set; }
        public int CollectedBy { get; set; }
        public int ReturnedBy { get; set; }
        public List<int> DeleteAttachmentIds { get; set; }
        /// <summary>
        /// Validation rejects only a null list; an empty list passes.
        /// </summary>
        [Required]
        public List<UpdatePPEIssueItemDTO> PPEItems { get; set; }
    }
}

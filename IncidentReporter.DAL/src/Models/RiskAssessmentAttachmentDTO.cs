/*
 * Attachment record for a risk assessment entity, with its entity and attachment types, file name
 * and stored path.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentAttachmentDTO
    {
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        /// <summary>
        /// Paths longer than 500 characters fail validation with the
        /// ATTACHMENT_URL_MAX_LENGTH_EXCEEDED message key.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }
}

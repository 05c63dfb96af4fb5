/*
 * Describes a file attached to an incident-management incident: owning entity, attachment type and
 * type name, storage path, uploader, time and file name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementIncidentAttachmentDBO
    {
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        /// <summary>
        /// When data-annotation validation runs, a Path longer than 500 characters fails with the
        /// ATTACHMENT_URL_MAX_LENGTH_EXCEEDED message key.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }
}

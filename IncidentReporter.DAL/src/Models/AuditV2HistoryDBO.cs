/*
 * Holds audit-log history rows with their attachments, a request that records a generic change,
 * and requests that read or create comments for one entity. The change request carries old and new
 * values as plain objects and the entity type as an enum. The history row holds OldValue, NewValue
 * and EntityType as strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogHistoryDbo
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int OrganisationId { get; set; }
        public string Comments { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public string CommentedByName { get; set; }
        public string CreatedByPicture { get; set; }
        /// <summary>
        /// Status defaults to 1 and Attachments to an empty list, so attachments can be added to a
        /// new row without a null check.
        /// </summary>
        public int Status { get; set; } = 1;
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public List<AuditLogHistoryAttachmentDbo> Attachments { get; set; } = new List<AuditLogHistoryAttachmentDbo>();
    }

    public class LogGenericAuditRequest
    {
        public int ModuleId { get; set; }
        public int EntityId { get; set; }
        public AuditLogEntityType EntityTypeEnum { get; set; }
        public AuditLogChangeType ChangeType { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Defaults to System, so a request that sets no name still carries a display name.
        /// </summary>
        public string ChangedByName { get; set; } = "System";
    }

    public class GetAuditLogCommentsRequestDto
    {
        [Required]
        public int OrganisationId { get; set; }

        [Required]
        public int ModuleId { get; set; }

        [Required]
        public int EntityId { get; set; }

        [Required]
        public AuditLogEntityType EntityType { get; set; }
    }

    /// <summary>
    /// Has the same fields as AuditCommentAttachmentDBO, except that Id and EntityId are
    /// non-nullable here.
    /// </summary>
    public class AuditLogHistoryAttachmentDbo
    {
        public int Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }

    public class CreateCommentRequestDto
    {
        [Required]
        public int OrganisationId { get; set; }

        [Required]
        public int ModuleId { get; set; }

        [Required]
        public int EntityId { get; set; }

        [Required]
        public AuditLogEntityType EntityType { get; set; }

        /// <summary>
        /// With its default settings, Required rejects a null, empty or whitespace-only comment.
        /// </summary>
        [Required]
        public string Comment { get; set; }
    }
}

/*
 * Holds one attachment row as plain settable properties with no logic. Every field is nullable,
 * including the id, so an unsaved or partly loaded attachment can still be represented.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditCommentAttachmentDBO
    {
        public int? Id { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
        public EntityType? EntityType { get; set; }
    }
}

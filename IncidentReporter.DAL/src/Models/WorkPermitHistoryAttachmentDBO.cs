/*
 * Describes an attachment on a work permit history entry: the owning entity's type and id, the
 * attachment type as an enum and as a name, the file path and name, and the creator. Every field
 * that is not a string is nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitHistoryAttachmentDBO
    {
        public int? Id { get; set; }

        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }
}

/*
 * Describes a file attached to an incident-management history entry: owning entity, attachment
 * type and type name, storage path, uploader, time and file name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementHistoryAttachmentDBO
    {
        /// <summary>
        /// Every field is nullable, so a partly filled attachment can be carried. Unlike the
        /// incident attachment model, Path has no length limit here.
        /// </summary>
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

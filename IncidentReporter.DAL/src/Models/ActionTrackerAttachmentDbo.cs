/*
 * Holds one stored attachment: where the file is, its name, who created it and when, and the
 * entity it belongs to, given by an EntityType and EntityId pair.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class ActionTrackerAttachmentDbo
    {
        public int Id { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public EntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        public string FileName { get; set; }
    }
}

/*
 * Represents one comment in an incident's history, with its author, time, status and attached
 * files.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementIncidentHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public IncidentManagementIncidentCommentEntityType EntityType { get; set; }
        /// <summary>
        /// NoEmoji is applied to Comments only. The name fields carry no such attribute.
        /// </summary>
        [NoEmoji]
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// CommentedById identifies the author. CommentedByDisplayName and CommentedByName carry
        /// two separate forms of that author's name.
        /// </summary>
        public int CommentedById { get; set; }
        public string CommentedByDisplayName { get; set; }
        public int Status { get; set; }
        public string CommentedByName { get; set; }
        public List<IncidentManagementHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture { get; set; }
    }
}

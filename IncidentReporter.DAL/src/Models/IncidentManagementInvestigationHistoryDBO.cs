/*
 * Represents one comment in an investigation's history, with author, creation and modification
 * audit data, status and attachments.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementInvestigationHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public InvestigationCommentEntityType EntityType { get; set; }
        /// <summary>
        /// NoEmoji is applied to the comment text only.
        /// </summary>
        [NoEmoji]
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CommentedById { get; set; }
        public string CommentedByDisplayName { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// ModifiedOn is non-nullable, so if it is not set it reads as DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public string CreatedByName { get; set; }
        public string ModifiedByName { get; set; }
        /// <summary>
        /// Uses the shared history attachment type, the same one incident history comments use.
        /// </summary>
        public List<IncidentManagementHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture { get; set; }
    }
}

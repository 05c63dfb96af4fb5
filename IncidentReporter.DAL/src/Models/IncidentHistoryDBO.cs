/*
 * Holds records for one incident history entry, a comment-only body, the attachments tied to an
 * entry, and a paging filter for history lists. IncidentHistoryDBO holds its attachments in a list
 * of IncidentHistoryAttachmentDBO. IncidentSyncHistoryDBO in IntegrationsDBO.cs extends
 * IncidentHistoryDBO, so any field added here also appears on that type. Length limits are set
 * with DataAnnotations attributes, which take effect only when validation is run on the object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class IncidentHistoryDBO
    {
        public int? Id { get; set; }
        public int? IncidentId { get; set; }
        public string IncidentUid { get; set; }
        public string LocationName { get; set; }
        public string DivisionName { get; set; }
        public string IncidentDescription { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// The status appears three ways: as this enum, as IncidentStatusId and as
        /// IncidentStatusName. Nothing here keeps them in step, so a caller that sets one must set
        /// the others it needs.
        /// </summary>
        public IncidentStatus? IncidentStatus { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
        /// <summary>
        /// Null unless set. A reader should treat null and an empty list alike as an entry with no
        /// attachments.
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture { get; set; }
        public string UsersInvolved { get; set; }
        /// <summary>
        /// Users is a list of ids. UsersInvolved is a separate string, and nothing here derives one
        /// from the other.
        /// </summary>
        public List<int> Users { get; set; }
        /// <summary>
        /// StringLength passes a null value and fails a string longer than 1000 characters. The
        /// error message is a key such as COMMENT_MAX_LENGTH_EXCEEDED, not display text.
        /// </summary>
        [StringLength(1000, ErrorMessage = "COMMENT_MAX_LENGTH_EXCEEDED")]
        public string IncidentUpdateComments { get; set; }
        /// <summary>
        /// Non-nullable, so it is 0 when unset, unlike the nullable ids above.
        /// </summary>
        public int CreatedById { get; set; }
        public int? IncidentStatusId { get; set; }
        public string IncidentStatusName { get; set; }
    }

    public class IncidentHistoryCommentDBO
    {
        public string Comments { get; set; }
    }

    /// <summary>
    /// One attachment row. EntityType and EntityId together point at the record that owns it.
    /// </summary>
    public class IncidentHistoryAttachmentDBO
    {
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        /// <summary>
        /// A path of up to 500 characters passes validation, and a null path also passes.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }

    public class IncidentHistoryFilter
    {
        public int OrgId { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are plain ints, so an unset filter asks for page 0 with a limit
        /// of 0. The code that reads the filter decides what that means.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public bool SimilarIncidentHistory { get; set; }
    }
}

/*
 * Holds one permit comment: the permit id, the creation time, the author's display name and the
 * text.
 */
using System;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class PtwCommentDTO
    {
        public int PtwId { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value reads as DateTime.MinValue.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public string DisplayName { get; set; }
        public string CommentText { get; set; }

    }
}

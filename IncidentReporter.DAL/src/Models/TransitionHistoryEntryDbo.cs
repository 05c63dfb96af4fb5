/*
 * Holds one transition history entry with the same properties as TransitionHistoryDbo: state,
 * trigger, acting user and role, comments, time, picture and avatar, and section files as a JSON
 * array.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class TransitionHistoryEntryDbo
    {
        public string StateName { get; set; }
        public int? WorkflowStateId { get; set; }
        public int? StateTypeId { get; set; }

        public string Trigger { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public int? UserMimetoRoleId { get; set; }
        public string Comments { get; set; }
        public DateTime? TransitionedAt { get; set; }
        public string CreatedByPicture { get; set; }

        public string UserAvatarUrl { get; set; }
        public JArray SectionFiles { get; set; }
    }
}

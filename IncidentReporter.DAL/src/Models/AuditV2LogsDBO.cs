/*
 * Holds a stored audit-log record whose TransitionHistoryData describes one workflow transition.
 * That transition carries the state, trigger, acting user, time and avatar, with section files and
 * location held as JSON.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogTransitionHistoryDbo
    {
        public string StateName { get; set; }
        public int? WorkflowStateId { get; set; }
        public int? StateTypeId { get; set; }
        public string Trigger { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public int? UserMimetoRoleId { get; set; }
        public DateTime? TransitionedAt { get; set; }
        public string CreatedByPicture { get; set; }
        public string UserAvatarUrl { get; set; }
        public JArray SectionFiles { get; set; }
        public JToken Location { get; set; }
    }

    public class AuditLogRecordsDbo
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public int EntityId { get; set; }
        public int OrganisationId { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Defaults to System, so a record created without a user name still shows one.
        /// </summary>
        public string CreatedByName { get; set; } = "System";
        public AuditLogTransitionHistoryDbo TransitionHistoryData { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// ModifiedOn is a non-nullable DateTime with no default, so it is DateTime.MinValue until
        /// set.
        /// </summary>
        public DateTime ModifiedOn { get; set; }
        public int IsProcessed { get; set; }
    }
}

/*
 * Reports the outcome of a module status change, and a second type holds two check values as plain
 * strings.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.ModuleStatus
{
    public class UpdateModuleStatusResultDto
    {
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public int RecordId { get; set; }
        /// <summary>
        /// Null when no previous state type id was given; NewStateTypeId, by contrast, is never
        /// null.
        /// </summary>
        public int? PreviousStateTypeId { get; set; }
        public DateTime? CurrentEndDateTime { get; set; }
        public string PreviousState { get; set; }
        public int NewStateTypeId { get; set; }
        public string NewState { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// Updated and TransitionHistoryUpdated are separate flags, so either can be true while the
        /// other is false.
        /// </summary>
        public bool Updated { get; set; }
        public bool TransitionHistoryUpdated { get; set; }
        public string Message { get; set; }
    }

    public class RecordChecksDto
    {
        public string Checks { get; set; }
        public string ListPageChecks { get; set; }
    }
}

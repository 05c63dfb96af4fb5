/*
 * Carries the inputs for a module status change: the target state, an optional current state and
 * end date, audit text and two flags.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.ModuleStatus
{
    public class UpdateModuleStatusRequestDto
    {
        /// <summary>
        /// Nullable, so a missing current state id is null, while NewStateTypeId below defaults to
        /// 0.
        /// </summary>
        public int? CurrentStateTypeId { get; set; }
        public DateTime? ExpectedEndDateTime { get; set; }
        public bool RequireEndDateElapsed { get; set; }
        public int NewStateTypeId { get; set; }
        public string NewState { get; set; }
        public int? ModifiedBy { get; set; }
        public string Comments { get; set; }
        public string TriggerName { get; set; }
        public string HistoryComment { get; set; }
        public bool SkipWhenAlreadyInState { get; set; }
    }
}

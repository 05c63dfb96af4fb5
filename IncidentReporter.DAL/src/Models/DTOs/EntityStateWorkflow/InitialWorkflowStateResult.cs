using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// Result of resolving the initial workflow state for a start trigger.
    /// </summary>
    public class InitialWorkflowStateResult
    {
        /// <summary>
        /// When false, ErrorMessage holds the reason and the state fields are not meaningful.
        /// </summary>
        public bool IsSuccess { get; set; }

        public string StateName { get; set; }

        public int? StateTypeId { get; set; }

        public string StartUiScreen { get; set; }

        /// <summary>
        /// Notifications to send on entering the initial state; NotificationContext is null when
        /// there are none.
        /// </summary>
        public List<WorkflowTransitionNotificationDto> Notifications { get; set; }

        /// <summary>
        /// The actor action recorded for the initial state, if any.
        /// </summary>
        public ActorActionEntryDto RecordedAction { get; set; }

        /// <summary>
        /// True when geofence enforcement applies to the initial state.
        /// </summary>
        public bool EnforceGeoFence { get; set; }

        /// <summary>
        /// Notification context for the start notifications; null when none.
        /// </summary>
        public NotificationContextDto NotificationContext { get; set; }

        public string ErrorMessage { get; set; }
    }
}

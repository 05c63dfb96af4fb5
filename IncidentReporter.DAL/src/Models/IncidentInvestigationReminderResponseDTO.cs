/*
 * Gathers what an incident or investigation reminder needs: ids, UIDs, organisation, current
 * statuses, and who created the incident and when.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentInvestigationReminderResponseDTO
    {
        public int IncidentId { get; set; }

        /// <summary>
        /// Nullable, so the record can describe an incident that has no investigation id.
        /// </summary>
        public int? InvestigationId { get; set; }

        public int OrganisationId { get; set; }

        public string IncidentUid { get; set; }

        public string InvestigationUid { get; set; }

        public string IncidentCurrentStatus { get; set; }

        public string InvestigationCurrentStatus { get; set; }

        public DateTime IncidentCreatedOn { get; set; }

        public string IncidentCreatedByName { get; set; }
    }
}

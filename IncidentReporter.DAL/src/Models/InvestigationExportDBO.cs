/*
 * Gathers what an investigation export needs: investigation and incident details, comment history,
 * attachments, preventive actions, and a map from user id to name.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationExportDBO
    {
        public InvestigationResponseDTO InvestigationDetails { get; set; }
        public IncidentManagementIncidentResponseDTO IncidentDetails { get; set; }
        public List<IncidentManagementInvestigationHistoryDBO> InvestigationHistoryDetails { get; set; }
        public List<InvestigationAttachmentDBO> InvestigationAttachments { get; set; }
        public PreventiveActionSections PreventiveActionsData { get; set; }
        public Dictionary<int, string> UserIdNameMap { get; set; }
    }
}

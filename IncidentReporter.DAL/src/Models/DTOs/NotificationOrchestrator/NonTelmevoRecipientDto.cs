/*
 * Holds one notification recipient given by name and address rather than by a user id.
 */
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator
{
    public class NonTelmevoRecipientDto
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }
}

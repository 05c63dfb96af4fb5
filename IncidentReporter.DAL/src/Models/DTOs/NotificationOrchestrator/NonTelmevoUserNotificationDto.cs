/*
 * Describes a notification for one trigger, channel and template, sent to recipients given by
 * name, address and number rather than by user ids.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator
{
    public class NonTelmevoUserNotificationDto
    {
        public string SourceSectionId { get; set; }
        public string Trigger { get; set; }
        public string NotificationChannel { get; set; }
        public int TemplateId { get; set; }
        /// <summary>
        /// Starts as an empty list, so recipients can be added without a null check.
        /// </summary>
        public List<NonTelmevoUserNotificationRecipientDto> Recipients { get; set; } = new List<NonTelmevoUserNotificationRecipientDto>();
    }

    public class NonTelmevoUserNotificationRecipientDto
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Number { get; set; }
    }
}

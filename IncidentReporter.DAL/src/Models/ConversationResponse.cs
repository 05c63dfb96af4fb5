/*
 * Carries a reply's ids, delivery status and an optional user response. ResponseTime defaults to
 * local DateTime.Now at construction.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class ConversationResponse
    {
        public int UserInvolvedId { get; set; }
        public int PtwId { get; set; }
        public WhatsAppMessageStatus MessageStatus { get; set; }
        public UserResponse? UserResponse { get; set; }
        public DateTime ResponseTime { get; set; }

        public ConversationResponse()
        {
            this.ResponseTime = DateTime.Now;
        }
    }
}

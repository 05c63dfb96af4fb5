/*
 * Models one message row with its ids, text, delivery status and timestamp. The constructor fills
 * defaults, and any object initializer then overwrites them.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class Conversation
    {
        public int Id { get; set; }
        public string MessageSid { get; set; }
        public int UserInvolvedId { get; set; }
        public int PtwId { get; set; } 
        public string MessageText { get; set; }
        public DateTime SentTime { get; set; }
        public WhatsAppMessageStatus MessageStatus { get; set; }
        public int Status { get; set; }

        public Conversation()
        {
            // Uses local server time, taken when the object is built rather than later.
            this.SentTime = DateTime.Now;
            this.MessageStatus = WhatsAppMessageStatus.Pending;
            this.Status = 1;
        }
    }
}

using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One question a user asked the Brirovel assistant in an organisation, with the assistant's answer.
    /// </summary>
    public class BrirovelChatHistoryDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public string Query { get; set; }
        public string Response { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}

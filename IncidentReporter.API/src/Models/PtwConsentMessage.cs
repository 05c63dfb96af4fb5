using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A request to ask the users involved in a permit to work for their consent over WhatsApp: the same fields the
    /// permit's ASK_USER_CONSENT event carries (the notification sender fills the consent template with them).
    /// </summary>
    public class PtwConsentMessage
    {
        public List<int?> UserInvolvedIds { get; set; }
        public int PtwId { get; set; }
        public string PtwUid { get; set; }
        public string Date { get; set; }
        public string JobType { get; set; }
        public string Site { get; set; }
        public string WorkLocation { get; set; }
    }
}

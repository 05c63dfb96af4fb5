/*
 * Lists one clarification with the ids and names of the user who asked and the user who answered.
 * AnsweredBy is a plain int, so it reads 0 when unset, while AnsweredOn can be null.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitClarificationListDTO
    {
        public int Id { get; set; }
        public int RequestedBy { get; set; }
        public string RequestedByName { get; set; }
        public DateTime RequestedOn { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set; }
        public int AnsweredBy { get; set; }
        public string AnsweredByName { get; set; }
        public DateTime? AnsweredOn { get; set; }
    }
}

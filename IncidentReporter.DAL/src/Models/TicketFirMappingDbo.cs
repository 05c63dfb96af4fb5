using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A FIR (incident management incident) raised from a ticket: one active row per ticket.
    /// </summary>
    public class TicketFirMappingDbo
    {
        public int Id { get; set; }
        public int TicketId { get; set; }
        public int FirId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}

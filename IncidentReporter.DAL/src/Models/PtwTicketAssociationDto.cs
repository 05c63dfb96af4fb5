/*
 * Links a permit-to-work, identified by its UId, to a status given both as an id and as a name.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwTicketAssociationDto
    {
        public int Id { get; set; }
        public string PermitToWorkUId { get; set; }
        public int PtwStatusId { get; set; }
        public string PermitToWorkStatus { get; set; }
    }
}

/*
 * Holds a user's login record for an organisation: email, password, UserUid and a separate
 * AppPassword, with nullable ids.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserLoginDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? OrganisationId { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string UserUid { get; set; }
        public string AppPassword { get; set; }        
    }
}

/*
 * Pairs a user id with that user's name.
 */
namespace IncidentReporter.DAL.Models
{
  public  class PortalUsersDTO
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}

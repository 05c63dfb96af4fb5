/*
 * Gives a user's company id and name and an optional UserType.
 */
namespace IncidentReporter.DAL.Models
{
   public class UserCompanyInfoDTO
    {
        public int UserId { get; set; }
        public int UserCompanyId { get; set; }
        public string UserCompanyName { get; set; }
        public UserType? UserType { get; set; }
    }
}

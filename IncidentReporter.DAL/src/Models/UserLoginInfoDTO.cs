/*
 * Bundles a user's id and organisation with portal and login-method flags, the existing
 * UserLoginDBO record and the full UserDBO.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserLoginInfoDto
    {
        public int UserId { get; set; }
        public int? OrganisationId { get; set; }
        public bool IsPortalUser { get; set; }
        public bool LoginUsingEmail { get; set; }
        public bool LoginUsingUid { get; set; }
        public UserLoginDBO ExistingUserLoginRecord { get; set; }
        public UserDBO User { get; set; }
    }
}

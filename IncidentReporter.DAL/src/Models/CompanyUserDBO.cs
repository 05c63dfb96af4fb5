/*
 * Describes a user's place in a company within an organisation: display name, mobile number and an
 * optional UserType. Every field can be null.
 */
namespace IncidentReporter.DAL.Models
{
    public class CompanyUserDBO
    {
        public int? UserId { get; set; }
        public int? OrganisationId { get; set; }
        public int? CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string UserDisplayName { get; set; }
        public string MobileNumber { get; set; }
        public UserType? UserType { get; set; }
    }
}

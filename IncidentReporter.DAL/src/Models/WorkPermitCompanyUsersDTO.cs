/*
 * Carries a company contact's name, email and phone, with no ids or audit fields.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitCompanyUsersDTO
    {
        public string CompanyName { get; set; }
        public string UserEmail { get; set; }
        public string MobileNumber { get; set; }
        public string CountryCode { get; set; }
    }
}

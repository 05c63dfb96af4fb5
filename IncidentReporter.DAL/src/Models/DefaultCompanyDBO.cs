/*
 * Identifies a company by id, name and short code; any of them can be null.
 */
namespace IncidentReporter.DAL.Models
{
    public class DefaultCompanyDBO
    {
        public int? CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyShortCode { get; set; }
    }
}

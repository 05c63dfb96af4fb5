/*
 * Holds one user count for each combination of site, PTW designation and company.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwUserCountDTO
    {
        public int SiteId { get; set; }
        public int PtwDesignationId { get; set; }
        public int CompanyId { get; set; }
        public int UserCount { get; set; }
    }
}

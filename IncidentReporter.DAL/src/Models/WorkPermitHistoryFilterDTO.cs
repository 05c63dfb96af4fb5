/*
 * Carries an organisation id with a page number and page size.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitHistoryFilterDTO
    {
        public int OrgId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

/*
 * Paging input only; both values default to 0 because neither is nullable.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditHistoryFilterDTO
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

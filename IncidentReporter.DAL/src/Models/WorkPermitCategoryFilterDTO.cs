using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Filter of the work permit category list (POST Organisations/{orgId}/WorkPermit/Categories).
    /// SiteId is filled with the user's accessible sites when the caller leaves it empty.
    /// </summary>
    public class WorkPermitCategoryFilterDTO
    {
        public List<int> SiteId { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }
}

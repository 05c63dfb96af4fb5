/*
 * Returns a list of categories together with a separate total count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitCategoryListResult
    {
        public List<WorkPermitCategoryDBO> Categories { get; set; }
        public int TotalCount { get; set; }
    }
}

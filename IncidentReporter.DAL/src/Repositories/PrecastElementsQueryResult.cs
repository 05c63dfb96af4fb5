using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Holds both the page's data and the total matching-row count.
    /// </summary>
    public class PrecastElementsQueryResult
    {
        /// <summary>
        /// Holds only the current page of elements.
        /// </summary>
        public List<IncidentReporter.DAL.Models.PrecastElementDbo> Elements { get; set; }
        /// <summary>
        /// Counts all matching rows across every page, not just Elements.Count.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}

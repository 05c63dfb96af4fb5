/*
 * Holds optional paging, search and sorting settings as plain settable properties, without
 * validation or defaults.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class GlobalPaginationFilterDTO
    {
        public int? PageNumber { get; set; }

        public int? PageLimit { get; set; }

        public string SearchTerm { get; set; }

        public List<string> SortingColumn { get; set; }

        public List<string> SortingOrder { get; set; }

        /// <summary>
        /// Assigns nothing, so every property starts null until set.
        /// </summary>
        public GlobalPaginationFilterDTO()
        {
           
        }
    }
}

/*
 * Carries the filters, paging and sorting for a visit list query.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class VisitFilterDTO
    {
        public List<int> SiteIds { get; set; }
        public List<int> VisitTypeIds { get; set; }
        public List<int> VisitingEmployeeIds { get; set; }
        /// <summary>
        /// FromDate and ToDate are not nullable, so an omitted value reads as DateTime.MinValue.
        /// </summary>
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get;set; }
        public int? VisitStatusId { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        /// <summary>
        /// These are two separate lists, and nothing here ties their lengths together.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public string SearchTerm { get; set; }


        
    }
}

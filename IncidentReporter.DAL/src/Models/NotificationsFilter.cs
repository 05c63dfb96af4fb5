/*
 * Listing criteria for notifications, combining paging, a search term, sorting, list-valued
 * filters for organisations, locations, activity types and divisions, and a date window.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class NotificationsFilter
    {
        public List<int> OrgId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> LocationId { get; set; }
        public List<int> ActivityTypeId { get; set; }
        /// <summary>
        /// Both dates are nullable, so either bound can be left unset on its own.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public List<int> DivisionId { get; set; }
        public List<string> ColumnName { get; set; }
    }
}

/*
 * Criteria for an appointments query: organisation and location id lists, page number and limit,
 * search text, lists of sort columns and sort orders, a date range and a user id. The scalar
 * values are nullable, so they can be left unset.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    public class AppointmentsFilter
    {
        public List<int> OrgId { get; set; }

        public int? PageNumber { get; set; }

        public int? PageLimit { get; set; }

        public string SearchTerm { get; set; }

        public List<string> SortingColumn { get; set; }

        public List<string> SortingOrder { get; set; }

        public DateTime? FromDate { get; set; }

        public DateTime? ToDate { get; set; }
        public List<int> LocationId { get; set; }
        public int? UserId { get; set; }    

    }
}

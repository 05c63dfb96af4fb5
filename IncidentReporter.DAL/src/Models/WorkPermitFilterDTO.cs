/*
 * Collects list filters for work permits: id lists for initiator, department, type, status, site
 * and project, a date range, paging, a search term and sorting columns with orders. Paging values
 * are nullable, so a request may omit them.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{

    public class WorkPermitFilterDTO
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<int> WorkPermitTypeId { get; set; }
        public List<int> WorkPermitStatusId { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> ProjectIds { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public string Column { get; set; }
        public bool ShowPendingWithMe { get; set; }
        /// <summary>
        /// UserId is optional, while CurrentUserId is a plain int that defaults to 0.
        /// </summary>
        public int? UserId { get; set; }
        /// <summary>
        /// SeeAllWorkPermits is typed as an access level enum, not as a bool.
        /// </summary>
        public WorkPermitAccessLevel SeeAllWorkPermits { get; set; }
        public int CurrentUserId { get; set; }
        
        /// <summary>
        /// IsApproved is a nullable bool, so it takes three states: true, false or unset.
        /// </summary>
        public bool? IsApproved { get; set; }
    }
}

/*
 * Paging, search, date-range and multi-column sort parameters for listing processes, and a result
 * holding one page of stored process records with a total count.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Implementing IDateFilter lets this filter be passed wherever that interface is accepted.
    /// </summary>
    public class ProcessFilter: IDateFilter
    {
        public string SearchTerm { get; set; }
        public int PageNumber {get;set;}
        public int PageLimit {get;set;}
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> SortingColumn {get;set;}
        public List<string> SortingOrder {get;set;}

    }
    public class GetAllProcessesDTO
    {
        public List<ProcessListDBO> Processes { get; set; }
        public int TotalRecordCount { get; set; }
    }

}

/*
 * Three unrelated shapes: a date-range-and-division filter for an incident statistics report, one
 * image attached to a site, and one task-to-user assignment row with audit fields. None of them
 * has behaviour.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentStatReportFilter
    {
        public int StartYear { get; set; }
        /// <summary>
        /// The months are strings while the years are ints, so month parsing and ordering are left
        /// to the code that reads this filter.
        /// </summary>
        public string StartMonth { get; set; }
        public int EndYear { get; set; }
        public string EndMonth { get; set; }
        /// <summary>
        /// This is a plain int, so a client that omits it sends 0.
        /// </summary>
        public int DivisionId { get; set; }
    }

    public class SiteImageDBO
    {
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Height and Width are plain ints with no unit or bound given here.
        /// </summary>
        public int Height { get; set; }
        public int Id { get; set; }
        public int Order { get; set; }
        public int SiteId { get; set; }
        public int Width { get; set; }
    }

    public class TaskAssigneeDBO
    {
        public int AssignedTo { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsAssigned { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int Status { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
    }
}

/*
 * One imported task row, with due date, priority, site and assignee kept as raw text and RowNumber
 * tying it to its row.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TaskBulkImportRowDTO
    {
        public string AssignedTo { get; set; }
        /// <summary>
        /// A Dictionary cannot hold duplicate keys, and this one is null until assigned.
        /// </summary>
        public Dictionary<string, string> ChecklistValues { get; set; }
        public string DueDate { get; set; }
        public string Priority { get; set; }
        public int RowNumber { get; set; }
        public string Site { get; set; }
        public string TaskCategory { get; set; }
        public string TaskDescription { get; set; }
    }
}

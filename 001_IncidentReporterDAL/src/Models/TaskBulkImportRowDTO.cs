using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TaskBulkImportRowDTO
    {
        public string AssignedTo { get; set; }
        public string ChecklistValues { get; set; }
        public DateTime DueDate { get; set; }
        public string Priority { get; set; }
        public string RowNumber { get; set; }
        public string Site { get; set; }
        public string TaskCategory { get; set; }
        public string TaskDescription { get; set; }
    }
}

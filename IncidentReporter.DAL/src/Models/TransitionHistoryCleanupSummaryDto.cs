/*
 * Summary of a cleanup run over configured tables: counts of tables that succeeded, were skipped
 * or failed, the total records updated, the table names for each outcome and a detail list per
 * table.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TransitionHistoryCleanupSummaryDto
    {
        public int TotalTablesConfigured { get; set; }
        public int SucceededTables { get; set; }
        public int SkippedTables { get; set; }
        public int FailedTables { get; set; }
        public int TotalRecordsUpdated { get; set; }
        /// <summary>
        /// The four lists start empty, so entries can be added without null checks.
        /// </summary>
        public List<string> SucceededTableNames { get; set; } = new List<string>();
        public List<string> SkippedTableNames { get; set; } = new List<string>();
        public List<string> FailedTableNames { get; set; } = new List<string>();
        public List<TransitionHistoryCleanupTableResultDto> Details { get; set; } = new List<TransitionHistoryCleanupTableResultDto>();
    }
}

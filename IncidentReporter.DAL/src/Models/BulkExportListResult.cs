/*
 * Pairs one list of bulk export request rows with a total count that is held as a separate number.
 */
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Models
{
    public class BulkExportListResult
    {
        public List<BulkExportRequestDbo> Items { get; set; }
        public int TotalCount { get; set; }
    }
}

/*
 * One bulk export request: its organisation, module, filters as JSON text, requester, status,
 * output file path and task engine batch id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class BulkExportRequestDbo
    {
        public int OrgId { get; set; }
        public int ModuleId { get; set; }
        public string FiltersJson { get; set; }
        public int RequestedBy { get; set; }
        public BulkExportStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string FilePath { get; set; }
        public int Id { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// ModuleName and the three RequestedBy name and email fields are text held next to the
        /// ModuleId and RequestedBy ids.
        /// </summary>
        public string ModuleName { get; set; }
        public string TaskEngineBatchId { get; set; }
        public string RequestedByFirstName { get; set; }
        public string RequestedByLastName { get; set; }
        public string RequestedByEmail { get; set; }
    }
}

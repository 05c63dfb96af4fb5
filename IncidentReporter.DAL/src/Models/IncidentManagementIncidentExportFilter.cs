/*
 * Extends the incident list filter with the columns to include in an export, so an export is
 * filtered by the same criteria as the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementIncidentExportFilter : FIRListFilterDTO
    {
        public List<string> Column { get; set; }
    }
}

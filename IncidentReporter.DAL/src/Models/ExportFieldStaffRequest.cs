/*
 * Carries a list of location ids, and any entry in the list may be null.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ExportFieldStaffRequest
    {
        public List<int?> LocationId { get; set; }
    }
}

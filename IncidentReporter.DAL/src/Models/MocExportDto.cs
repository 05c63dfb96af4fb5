/*
 * Extends the MOC list filter with the columns to export, and defines an audit-log view of a
 * category update with its sections.
 */
namespace IncidentReporter.DAL.Models
{
    using System.Collections.Generic;

    public class MocExportFilter : MocFilterDTO
    {
        public List<string> Column { get; set; }
    }
    public class AuditLogMocCategoryUpdate
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        public List<MocSection> Sections { get; set; }
    }
}

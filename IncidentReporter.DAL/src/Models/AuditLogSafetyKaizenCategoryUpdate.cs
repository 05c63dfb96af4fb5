/*
 * Shape of a category audit entry: the category name, its sites as one string, and its typed
 * section list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogSafetyKaizenCategoryUpdate
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        public List<SafetyKaizenSection> Sections { get; set; }
    }
}

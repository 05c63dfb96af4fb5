/*
 * Root of an audit's check configuration: a list of sections, each of which holds its own checks.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditCheckConfig
    {
        public List<AuditSection> Sections { get; set; }
    }
}

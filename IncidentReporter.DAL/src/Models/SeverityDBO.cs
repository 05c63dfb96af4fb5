/*
 * Holds whether severity is enabled and a list of severity levels, each with a name and separate
 * day, hour and minute values.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SeverityDBO
    {
        public bool EnableSeverity { get; set; }
        public List<SeverityConfig> SeverityConfig { get; set; }
    }

    public class SeverityConfig
    {
        public int? Id { get; set; }
        public string SeverityName { get; set; }
        public int? Days { get; set; }
        public int? Hrs { get; set; }
        public int? Min { get; set; }
    }
}

/*
 * Holds a category name together with a dictionary of string-to-string mappings.
 */
using System.Collections.Generic;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class AssetAtConfig
    {
        public string CategoryName { get; set; }
        public Dictionary<string, string> Mappings { get; set; }
    }
}

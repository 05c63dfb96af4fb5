/*
 * Holds one string for each portal section, from Dashboard through Appointments; every property is
 * a plain string and stays null until set.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    public class ModuleList
    {
        public string Dashboard { get; set; }
        public string Incidents { get; set; }
        public string Heatmap { get; set; }
        public string Organisations { get; set; }
        public string Sites { get; set; }
        public string Users { get; set; }
        public string Assets { get; set; }
        public string Setup { get; set; }
        public string Appointments { get; set; }
    }
}

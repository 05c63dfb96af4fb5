/*
 * Narrows the base record's dynamic check properties to JToken by hiding them with new; code that
 * holds the base type still reads the base properties.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance
{
    public class PreventiveMaintenanceResponseDto : BasePreventiveMaintenanceResponseDto
    {

        public new JToken Checks { get; set; }

        public new JToken ActionChecks { get; set; }

        public new JToken ListPageChecks { get; set; }
    }
}

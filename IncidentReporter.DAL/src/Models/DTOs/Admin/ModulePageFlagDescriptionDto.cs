/*
 * Pairs a module id with page flag descriptions kept as raw JSON.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class ModulePageFlagDescriptionDto
    {
        public int ModuleId { get; set; }
        public JToken PageFlagDescriptions { get; set; }
    }
}

using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Payload to create or edit a skill; SiteIds left null on an edit keeps the skill's sites.
    /// </summary>
    public class SkillRequestDto
    {
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public List<int> SiteIds { get; set; }
    }
}

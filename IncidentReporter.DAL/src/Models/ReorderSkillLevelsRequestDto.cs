/*
 * Request that carries skill level ids as a single ordered list and nothing else.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ReorderSkillLevelsRequestDto
    {
        public List<int> LevelIds { get; set; }
    }
}

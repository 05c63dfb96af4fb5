/*
 * Input that describes a skill level: its name, an integer rank, a description and a colour kept
 * as a string.
 */
namespace IncidentReporter.DAL.Models
{
    public class SkillLevelRequestDto
    {
        public string Name { get; set; }
        public int Rank { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
    }
}

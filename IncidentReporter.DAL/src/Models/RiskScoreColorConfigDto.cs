/*
 * Maps a list of risk scores to one shared colour string.
 */
namespace IncidentReporter.DAL.Models
{
    using System.Collections.Generic;

    public class RiskScoreColorConfigDto
    {
        public List<int> Scores { get; set; }
        public string Color { get; set; }
    }
}

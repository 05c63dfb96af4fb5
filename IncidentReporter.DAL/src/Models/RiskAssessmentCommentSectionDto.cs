/*
 * A comment paired with a raw JSON array of section files.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentCommentSectionDto
    {
        public JArray SectionFiles { get; set; }
        public string Comment { get; set; }
    }
}

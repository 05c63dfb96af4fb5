/*
 * Request for a risk assessment comment from a given user; the text carries the NoEmoji validation
 * attribute.
 */
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.DAL.Models
{
    public class CreateRiskAssessmentCommentRequestDTO
    {
        [NoEmoji]
        public string Comment { get; set; }
        public int CommentedBy { get; set; }
    }
}

/*
 * Pairs a clarification, by its id, with the comment text for it.
 */
namespace IncidentReporter.DAL.Models
{
    public class ClarificationCommentRequestDTO
    {
        public int ClarificationId { get; set; }
        public string Comment { get; set; }
    }
}

/*
 * Gives a PTW status id its present-tense and past-tense names.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwStatusName
    {
        public int StatusId { get; set; }
        public string PresentTenseName { get; set; }
        public string PastTenseName { get; set; }
    }
}

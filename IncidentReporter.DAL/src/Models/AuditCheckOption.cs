/*
 * One selectable answer for a check, pairing a string id with its display text.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditCheckOption
    {
        public string OptionId { get; set; }
        public string OptionText { get; set; }
    }
}

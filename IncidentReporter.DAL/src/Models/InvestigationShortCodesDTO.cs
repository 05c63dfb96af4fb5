/*
 * Pairs an organisation short code with an investigation category short code.
 */
namespace IncidentReporter.DAL.Models
{
    public class InvestigationShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }
}

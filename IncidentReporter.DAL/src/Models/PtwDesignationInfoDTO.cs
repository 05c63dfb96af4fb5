/*
 * Records, for one site and company, whether an issuer, an approver and a reviewer exist.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwDesignationInfoDTO
    {
        public int SiteId { get; set; }
        public int CompanyId { get; set; }
        public bool IsIssuerExists { get; set; }
        public bool IsApproverExists { get; set; }
        public bool IsReviewerExists { get; set; }
    }
}

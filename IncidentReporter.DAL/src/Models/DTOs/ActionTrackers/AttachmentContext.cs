/*
 * Bundles the uploaded System.Web files with organisation settings, the organisation id and a base
 * folder path.
 */
using System.Web;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class AttachmentContext
    {
        public HttpFileCollection Files { get; set; }
        public OrganisationSettings OrganisationSettings { get; set; }
        public int OrgId { get; set; }
        public string BaseFolder { get; set; }
    }
}

using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Join row linking an MIMETO portal module to an MIMETO app module, with audit fields.
    /// </summary>
    public class PortalAppModulesDBO
    {
        public int? Id { get; set; }
        public int MimetoPortalModuleId { get; set; }
        public int MimetoAppModuleId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
    }
}

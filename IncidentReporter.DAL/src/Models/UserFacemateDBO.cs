/*
 * Links a TelmevoUserId to a FacemateUserId, with a record status and the creation and
 * modification times and authors, all nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class UserFacemateDBO
    {
        public int? Id { get; set; }
        public int? TelmevoUserId { get; set; }
        public int? FacemateUserId { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
    }
}

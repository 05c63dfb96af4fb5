/*
 * Stores one image path for a user with a record status and the creation and modification authors
 * and times. Every value-type field is nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class UserMultiplePhotosDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public string UserImagePath { get; set; }
        public RecordStatus? Status { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}

/*
 * Holds one media URL for a user, with a creation time and an integer status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
   public class UserPhotos
    {
        public int? Id { get; set; }
        public string MediaUrl { get; set; }
        public int? UserId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? Status { get; set; }
    }
}

/*
 * Stores one named dashboard and its preference text for a user in an organisation, with audit
 * fields and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
  public  class UserDashboardDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public string DashboardName { get; set; }
        public string DashboardPreference { get; set; }
        /// <summary>
        /// CreatedOn is required while ModifiedOn may stay null.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }

        
    }
}

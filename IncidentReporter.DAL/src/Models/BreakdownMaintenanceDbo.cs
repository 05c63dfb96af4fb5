/*
 * Maps a breakdown maintenance record: its UID, organisation, site and category ids, an optional
 * due date, its state, and audit columns with a record status.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.DAL.Models
{
    public class BreakdownMaintenanceDbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// State is held twice, as text and as a type id; nothing here keeps the two in agreement,
        /// so changing one leaves the other as it was.
        /// </summary>
        public string BreakdownMaintenanceState { get; set; }
        public int BreakdownMaintenanceStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}

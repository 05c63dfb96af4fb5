/*
 * Maps an inventory record: its UID and name, organisation, optional site and category ids, its
 * state, and audit columns with a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class InventoryDbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string InventoryName { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// SiteId is nullable here, unlike the non-nullable site id on the breakdown maintenance
        /// and visitor records, so an inventory row can have no site.
        /// </summary>
        public int? SiteId { get; set; }
        public int CategoryId { get; set; }
        public string InventoryState { get; set; }
        public int InventoryStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}

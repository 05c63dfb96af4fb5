/*
 * Holds a stored preventive maintenance record: the owning organisation and site, its category, an
 * optional due date, the maintenance state as both text and a numeric type id, creation and
 * modification stamps, and a RecordStatus.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class PreventiveMaintenanceDbo
    {
        public int Id { get; set; }

        public string Uid { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public int CategoryId { get; set; }

        public DateTime? DueDate { get; set; }

        public string MaintenanceState { get; set; }

        public int MaintenanceStateTypeId { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }
    }
}

/*
 * Flat record for one items row with the same shape as the issuance record: organisation, site and
 * category ids, a string state beside an int state-type id, a RecordStatus, and a Uid alongside
 * the int Id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PpeItemsDbo
    {
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public string PpeItemsState { get; set; }
        public int PpeItemsStateTypeId { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
    }
}

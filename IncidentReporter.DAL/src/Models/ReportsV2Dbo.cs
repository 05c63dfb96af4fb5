/*
 * Flat record for one reports row scoped by organisation, site and category, with a RecordStatus,
 * a Uid beside the int Id, and its state held as both a string and an int state-type id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ReportsV2Dbo
    {
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public string ReportsV2State { get; set; }
        public int ReportsV2StateTypeId { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public string Uid { get; set; }
    }
}

/*
 * One MOC v2 checks row: four text columns held as unparsed strings, keyed by MocId and
 * organisation, with audit fields and an int status, where the health-v2 row uses RecordStatus.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class MocV2ChecksDbo
    {
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public string TransitionHistory { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int MocId { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Id { get; set; }
    }
}

/*
 * Two flat records sharing a Tni id. The main row has organisation, site and category ids and a
 * string state plus an int state-type id. The checks row holds Checks and TransitionHistory as
 * strings.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TniChecksV2Dbo
    {
        public int TniId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        /// <summary>
        /// TransitionHistory is plain text here, and its format is not checked or parsed by this
        /// type.
        /// </summary>
        public string TransitionHistory { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
    }

    public class TniV2Dbo
    {
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
        public string TniState { get; set; }
        public int TniStateTypeId { get; set; }
        public string Uid { get; set; }
    }
}

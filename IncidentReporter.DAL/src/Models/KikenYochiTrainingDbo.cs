/*
 * One KikenYochiTraining record row, with its category, site and organisation ids, Uid, state text
 * and non-nullable state type id, audit fields and an int status.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class KikenYochiTrainingDbo
    {
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public string KikenYochiTrainingState { get; set; }
        public int KikenYochiTrainingStateTypeId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int Status { get; set; }
        public string Uid { get; set; }
    }
}

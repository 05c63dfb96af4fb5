/*
 * Holds a job type: a name capped at 100 characters, its organisation, a status and its sections.
 * JobTypeId is a non-nullable int, so it reads 0 when never set, unlike the nullable Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class JobTypes
    {
        public int? Id { get; set; }
        [StringLength(100, ErrorMessage = "JOB_TYPE_MAX_LENGTH_EXCEEDED")]
        public string JobType { get; set; }
        public int JobTypeId { get; set; }
        public int? OrganisationId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? Status { get; set; }

        public List<SectionDTO> Sections { get; set; }
    }
}

/*
 * A recognition entry of an organisation, with its description, path and audit fields, both as a
 * row and as an answer that also names its creator and last editor.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class EmployeeRecognitionDbo
    {
        public DateTime ModifiedOn { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Path { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Drops Status from the row and adds CreatedByName and ModifiedByName beside the user ids.
    /// </summary>
    public class EmployeeRecognitionResponseDto
    {
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public string Path { get; set; }
    }
}

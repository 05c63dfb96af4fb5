/*
 * A department row of an organisation, with its location, its contractor and employee counts, and
 * its audit fields.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DepartmentDBO
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// CreatedBy and ModifiedBy are nullable here, unlike on most rows, so a department can
        /// carry no acting user.
        /// </summary>
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
        public int NumberOfContractors { get; set; }
        public int NumberOfEmployees { get; set; }
    }
}

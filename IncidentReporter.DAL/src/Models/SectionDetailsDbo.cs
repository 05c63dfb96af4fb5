/*
 * A section record for an organisation that nests its site details and department details as two
 * lists.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SectionDetailsDbo
    {
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Neither list has an initializer, so each is null, not empty, until assigned.
        /// </summary>
        public List<SectionSiteDetailsDbo> Sites { get; set; }
        public List<SectionDepartmentDetailsDbo> Departments { get; set; }
    }
}

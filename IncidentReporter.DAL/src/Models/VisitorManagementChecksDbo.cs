/*
 * Holds the checks of one visitor management record in an organisation: the form answers and the
 * transition history as text, with who created and last changed them.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class VisitorManagementChecksDbo
    {
        public string Checks { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrganisationId { get; set; }
        public RecordStatus Status { get; set; }
        public string TransitionHistory { get; set; }
        /// <summary>
        /// The visitor management record that these checks belong to.
        /// </summary>
        public int VisitorManagementId { get; set; }
    }
}

/*
 * A flat task record scoped by organisation, site, category and module, with a Uid beside its int
 * Id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{

    public class IncidentTasksDBO
    {
        public string TaskUid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        /// <summary>
        /// DueDate is nullable, so a task may have no due date.
        /// </summary>
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Priority is a byte, so it holds only 0 to 255.
        /// </summary>
        public byte Priority { get; set; }
        public string TaskTitle { get; set; }
        public string TaskDescription { get; set; }
        public int TaskStatus { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public int TaskCategoryId { get; set; }
        public string CreatedSource { get; set; }
        public int MimetoModuleId { get; set; }
        public int Id { get; set; }
    }
}

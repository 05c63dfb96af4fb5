/*
 * One section of an audit's check configuration: its name, type and rank, its attachment and task
 * settings, its tasks, checks and files, and an optional table layout.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{    public class AuditSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int Rank { get; set; }
        /// <summary>
        /// Nullable, so a section can have no organisation set.
        /// </summary>
        public int? OrganisationId { get; set; }
        public bool AllowAttachments { get; set; }
        public bool IsMainSection { get; set; }
        public bool AllowTaskAssociation { get; set; }
        public List<AuditSectionTask> Tasks { get; set; }
        public FileUploadControl FileUploadControl { get; set; }
        public List<AuditCheck> Checks { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
        public bool IsMandatoryAttachment { get; set; }
        /// <summary>
        /// The IsSectionTable flag is independent of TableConfig and does not itself create or
        /// clear the config.
        /// </summary>
        public bool IsSectionTable { get; set; }
        public TableConfig TableConfig { get; set; }

    }
}

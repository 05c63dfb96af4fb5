/*
 * Row shape for a library's folder configuration, held as a JSON string, with audit fields and a
 * numeric status.
 */
using System;

namespace IncidentReporter.API.Models
{
    public class LibraryFolderChecksDBO
    {
        public int Id { get; set; }
        public int LibraryId { get; set; }
        public int OrganisationId { get; set; }
        public string FolderConfiguration { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
    }
}

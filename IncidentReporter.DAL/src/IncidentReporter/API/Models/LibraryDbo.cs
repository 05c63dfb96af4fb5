using System;
using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A Library V2 folder as LibraryV2Repo reads and writes it (table libraries); SiteName and CategoryName are read
    /// from the folder's site and category.
    /// </summary>
    public class LibraryDbo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int? ParentLibraryId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// What an update of a Library V2 folder changes: its name, parent and folder configuration (its checks).
    /// </summary>
    public class UpdateLibraryDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public int? ParentLibraryId { get; set; }
        public string FolderConfigurationJson { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }

    /// <summary>
    /// A page of an organisation's Library V2 folders and how many there are in all.
    /// </summary>
    public class LibraryListDbo
    {
        public List<LibraryDbo> Libraries { get; set; }
        public int TotalCount { get; set; }
    }
}

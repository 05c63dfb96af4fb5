/*
 * Flat library entry with its site and category ids and names, audit fields, a numeric status and
 * a flag marking parent folders.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.API.Models
{
    public class LibraryResponseDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Also used as the base of the detail response, so fields added here appear in both.
        /// </summary>
        public bool IsParentFolder { get; set; }
    }
}

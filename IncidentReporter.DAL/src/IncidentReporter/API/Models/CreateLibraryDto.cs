/*
 * Request body for creating a library folder; its name must be present and one or more characters
 * long, none of them . \ / ? | or :.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class CreateLibraryDto
    {
        [Required(ErrorMessage = "Name is Required")]
        [RegularExpression(@"^[^\\\/\?\|:\.]+$", ErrorMessage = "Folder name cannot contain any of the following characters: . \\ / ? | :")]
        public string Name { get; set; }

        public int? SiteId { get; set; }

        [Required(ErrorMessage = "Category Id is Required")]
        public int CategoryId { get; set; }
        public int? ParentLibraryId { get; set; }

        /// <summary>
        /// Kept as raw JSON, so any shape of folder configuration is accepted.
        /// </summary>
        public JToken FolderConfiguration { get; set; }
    }
}

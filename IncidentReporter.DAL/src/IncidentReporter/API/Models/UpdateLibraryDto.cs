/*
 * Request body for editing a library: the validated name, a new configuration and parent, and
 * attachment ids to remove.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class UpdateLibraryDto
    {
        /// <summary>
        /// The Folder/Library name.
        /// </summary>
        [Required(ErrorMessage = "Name is Required")]
        [RegularExpression(@"^[^\\\/\?\|:\.]+$", ErrorMessage = "Folder name cannot contain any of the following characters: . \\ / ? | :")]
        public string Name { get; set; }

        /// <summary>
        /// Typed as object rather than JToken, so the configuration reaches the handler in whatever
        /// form the JSON binder produces.
        /// </summary>
        public object FolderConfiguration { get; set; }
        public int? ParentLibraryId { get; set; }
        /// <summary>
        /// May be null or empty when no attachments are to be removed.
        /// </summary>
        public List<int> DeleteAttachmentsIds { get; set; }
    }
}

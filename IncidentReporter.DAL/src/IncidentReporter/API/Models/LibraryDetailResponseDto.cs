/*
 * Library listing entry plus its parent id, raw JSON folder configuration, child library entries
 * and attachment rows.
 */
using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class LibraryDetailResponseDto : LibraryResponseDto
    {
        public int? ParentLibraryId { get; set; }
        public JToken FolderConfiguration { get; set; }
        public List<LibraryResponseDto> ChildLibraries { get; set; }
        public List<LibraryV2AttachmentDBO> Attachments { get; set; }
    }
}

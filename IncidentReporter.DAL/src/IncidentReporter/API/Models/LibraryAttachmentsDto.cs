/*
 * Request value that names a single library by its id.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class LibraryAttachmentsDto
    {
        public int LibraryId { get; set; }
    }
}

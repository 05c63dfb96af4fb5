using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The multipart request of DescribeImage (OblaLioFormReader): images named by their stored
    /// paths, uploaded files, the module they belong to and the language of the description.
    /// </summary>
    public class DescribeImageRequestDTO
    {
        public List<string> Paths { get; set; }
        public List<HttpPostedFile> Files { get; set; }
        public string ModuleKey { get; set; }
        public string Language { get; set; }
    }
}

namespace IncidentReporter.API.Models
{
    /// <summary>What DescribeImage answers: the description text of the images.</summary>
    public class DescribeImageResponseDTO
    {
        public string Text { get; set; }
    }
}

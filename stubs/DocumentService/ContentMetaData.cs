// Stand-in for DocumentService.Pdf.Models.ContentMetaData of the maker's DocumentService library:
// one template token ({Placeholder}) and the HTML that replaces it.
namespace DocumentService.Pdf.Models
{
    public class ContentMetaData
    {
        public string Placeholder { get; set; }
        public string Content { get; set; }
    }
}

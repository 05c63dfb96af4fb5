/*
 * Optional filters and paging values for listing libraries; each may be omitted.
 */
namespace IncidentReporter.API.Models
{
    public class GetAllLibrariesRequestDto
    {
        public int? SiteId { get; set; }
        public int? CategoryId { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
    }
}

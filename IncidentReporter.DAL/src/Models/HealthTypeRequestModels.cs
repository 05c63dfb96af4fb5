/*
 * Request bodies for creating and updating a health type and for filtering its dropdown. Through
 * inheritance, the update request carries every create field plus ShortCode.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CreateHealthTypeRequestDTO
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<int> SiteIds { get; set; }
        public object Configuration { get; set; }
    }

    public class UpdateHealthTypeRequestDTO : CreateHealthTypeRequestDTO
    {
        public string ShortCode { get; set; }
    }

    public class HealthTypeDropdownFilter
    {
        public List<int> SiteId { get; set; }
    }
}

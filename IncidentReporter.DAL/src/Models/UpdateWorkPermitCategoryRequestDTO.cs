/*
 * Carries a category update. Unlike the create request, no field is validated, so any of them may
 * arrive null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class UpdateWorkPermitCategoryRequestDTO
    {
        public string CategoryName { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
        public string ShortCode { get; set; }
    }
}

/*
 * Validates a request to create a work permit category through data annotations, and failures
 * report coded messages rather than readable text.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class CreateWorkPermitCategoryRequestDTO
    {
        /// <summary>
        /// A name longer than 100 characters fails with CATEGORY_NAME_TOO_LONG.
        /// </summary>
        [Required(ErrorMessage = "CATEGORY_NAME_REQUIRED")]
        [StringLength(100, ErrorMessage = "CATEGORY_NAME_TOO_LONG")]
        public string CategoryName { get; set; }

        /// <summary>
        /// Required only rejects a null list, so an empty list of site ids still passes.
        /// </summary>
        [Required(ErrorMessage = "SITE_IDS_REQUIRED")]
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// Configuration has no validation attribute and may be null.
        /// </summary>
        public JToken Configuration { get; set; }
    }
}

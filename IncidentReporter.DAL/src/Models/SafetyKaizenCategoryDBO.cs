/*
 * Models for SafetyKaizen categories. Create and update requests take a category name, a list of
 * site ids and configuration as a JSON token, while the stored category row keeps configuration as
 * a string. A separate row type pairs a CategoryId with a SiteId. The list result pairs category
 * rows with a TotalCount that is set separately from the list's length.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CreateSafetyKaizenCategoryRequestDTO
    {
        public string CategoryName { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
    }

    public class SafetyKaizenCategoryDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public int OrganisationId { get; set; }
        public string Configuration { get; set; }
        /// <summary>
        /// NotMapped keeps Entity Framework from mapping ConfigurationJson to a column, so it is
        /// filled and read only in code and is never loaded from or saved to the table.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ConfigurationJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
        public string ShortCode { get; set; }
        
    }

    public class SafetyKaizenSiteCategoryDBO
    {
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    public class UpdateSafetyKaizenCategoryRequestDTO
    {
        public string CategoryName { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
        public string ShortCode { get; set; }
    }

    public class SafetyKaizenCategoryListResult
    {
        public List<SafetyKaizenCategoryDBO> Categories { get; set; }
        public int TotalCount { get; set; }
    }
}

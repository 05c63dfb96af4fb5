/*
 * Holds MOC category data in three shapes. Create and update requests carry a name, target site
 * ids and a JSON configuration. Stored rows describe a category and its link to a site, each with
 * audit fields and status. A paged filter and result list categories. The stored row keeps
 * configuration as a string, unlike the JToken in the requests, so moving between them needs a
 * conversion.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    public class CreateMocCategoryRequestDTO
    {
        public string CategoryName { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
    }

    public class MocCategoryDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public int OrganisationId { get; set; }
        public string Configuration { get; set; }

        /// <summary>
        /// NotMapped tells Entity Framework to leave this property out of the table mapping, so it
        /// has no column and must be filled in code.
        /// </summary>
        [NotMapped]
        public string ConfigurationJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
        public string ShortCode { get; set; }
    }

    /// <summary>
    /// Links one category to one site and carries its own created, modified and status fields apart
    /// from the category row.
    /// </summary>
    public class MocSiteCategoryDBO
    {
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    public class UpdateMocCategoryRequestDTO
    {
        public string CategoryName { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
        /// <summary>
        /// Unlike the create request, the update request also carries the ShortCode that the stored
        /// row keeps.
        /// </summary>
        public string ShortCode { get; set; }
    }

    /// <summary>
    /// Filter of the category list; with no SiteId the list is limited to the user's sites.
    /// </summary>
    public class MocCategoryFilterDTO
    {
        public List<int> SiteId { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class MocCategoryListResult
    {
        public List<MocCategoryDBO> Categories { get; set; }
        /// <summary>
        /// Total of all matching categories, which can be larger than the number on the current
        /// page in Categories.
        /// </summary>
        public int TotalCount { get; set; }
    }
}

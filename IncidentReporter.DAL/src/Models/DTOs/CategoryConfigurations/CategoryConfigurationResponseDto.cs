using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CategoryConfigurations
{
    public class CategoryConfigurationResponseDto
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int ModuleId { get; set; }

        public string Name { get; set; }

        public JObject Configuration { get; set; }

        /// <summary>
        /// Staged edit awaiting approval, kept apart from the live Configuration until published.
        /// </summary>
        public JObject PendingConfiguration { get; set; }

        public bool IsPublished { get; set; }

        public bool HasPendingChanges { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        /// <summary>
        /// RecordStatus is separate from IsPublished: a record can be active but unpublished.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Optional short code for the config.
        /// </summary>
        public string ShortCode { get; set; }

        public List<int> SiteIds { get; set; }

        public List<CategoryHierarchyNodeDto> HierarchyNodes { get; set; }

        /// <summary>
        /// Placement staged by an edit awaiting approval (mirrors
        /// <see cref="PendingConfiguration"/>); null when none is pending.
        /// </summary>
        public List<CategoryHierarchyNodeDto> PendingHierarchyNodes { get; set; }
    }

    public class CreateCategoryConfigurationRequestDto
    {
        /// <summary>
        /// Name is required and limited to 200 characters on both create and update.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(200, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public List<int> SiteIds { get; set; }

        public JToken Configuration { get; set; }

        /// <summary>
        /// Hierarchy nodes the config is limited to.
        /// </summary>
        public List<int> HierarchyNodeIds { get; set; }

        /// <summary>
        /// Creation publishes by default unless the caller sends false.
        /// </summary>
        public bool IsPublished { get; set; } = true;
    }

    public class UpdateCategoryConfigurationRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(200, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public List<int> SiteIds { get; set; }

        public JToken Configuration { get; set; }

        /// <summary>
        /// Nullable so that leaving it out keeps the current publish state.
        /// </summary>
        public bool? IsPublished { get; set; }

        /// <summary>
        /// Hierarchy nodes the config is limited to. Null leaves it
        /// untouched; an empty list clears the restriction.
        /// </summary>
        public List<int> HierarchyNodeIds { get; set; }
    }

    public class PublishCategoryConfigurationRequestDto
    {
        /// <summary>
        /// True requests publish (config goes live); false retires
        /// the published state.
        /// </summary>
        public bool IsPublished { get; set; }
    }

    public class GetRecordIdsByCategoryRequestDto
    {
        public List<int> CategoryIds { get; set; }
    }
}

/*
 * Carries category configuration list data: a page of configurations with a separate record count,
 * id-and-name pairs for dropdowns, and the filter and paging parameters a list query takes.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.CategoryConfigurations
{
    public class GetCategoryConfigurationListDto
    {
        public List<BaseCategoryConfigurationResponseDto> CategoryConfigurations { get; set; }

        public int RecordCount { get; set; }
    }

    public class GetCategoryConfigurationDropdownDataDto
    {
        public int CategoryId { get; set; }

        public string CategoryName { get; set; }
    }

    public class CategoryConfigurationFilterParamsDto
    {
        public List<int> SiteIds { get; set; }

        public int? UserId { get; set; }

        public int PageNumber { get; set; }

        public int PageLimit { get; set; }

        public bool FetchAll { get; set; }

        public string SearchTerm { get; set; }

        /// <summary>
        /// Nullable, unlike the paging fields, so a request can leave this filter unset as null.
        /// </summary>
        public bool? IsPublished { get; set; }

        public List<int> HierarchyNodeIds { get; set; }
    }
}

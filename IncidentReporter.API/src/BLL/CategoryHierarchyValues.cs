/*
 * Groups category hierarchy nodes into separate live and draft lists.
 */
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;
using System.Collections.Generic;

namespace IncidentReporter.API.BLL
{
    public class CategoryHierarchyValues
    {
        /// <summary>
        /// Get-only and initialized empty, so never null; callers add nodes to it in place.
        /// </summary>
        public List<CategoryHierarchyNodeDto> Live { get; } = new List<CategoryHierarchyNodeDto>();
        public List<CategoryHierarchyNodeDto> Draft { get; } = new List<CategoryHierarchyNodeDto>();
    }

}

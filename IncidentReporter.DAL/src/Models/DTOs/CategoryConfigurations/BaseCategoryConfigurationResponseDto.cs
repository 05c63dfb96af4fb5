/*
 * A category configuration's ids, name, short code, publish state and audit fields, with each
 * hierarchy path as a string.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.CategoryConfigurations
{
    /// <summary>
    /// One category configuration in a list, without its configuration JSON.
    /// </summary>
    public class BaseCategoryConfigurationResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        /// <summary>
        /// ForModuleId is nullable, so a configuration can carry no target module while ModuleId is
        /// always set.
        /// </summary>
        public int? ForModuleId { get; set; }
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public bool IsPublished { get; set; }
        public bool HasPendingChanges { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<string> HierarchyPaths { get; set; }
    }
}

/*
 * Read model for a preventive maintenance record, holding ids, site and category with their names,
 * due date, state, audit fields and a user id to name map. The three check properties are dynamic,
 * so they accept any object; a derived class hides them with typed JSON tokens.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance
{
    public class BasePreventiveMaintenanceResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public DateTime? DueDate { get; set; }
        public string MaintenanceState { get; set; }
        public int MaintenanceStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public int ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so lookups need no null check unless a caller assigns
        /// null.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        public dynamic Checks { get; set; }
        public dynamic ActionChecks { get; set; }
        public dynamic ListPageChecks { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }
}

/*
 * Shapes for resolving API routes by organisation and module: a request by organisation, module,
 * version and type; an organisation with its modules; route entries of API and type, grouped by
 * module; and a user's app version with the time the app was last opened.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ApiRoutesDTO
    {
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        /// <summary>
        /// A decimal, so 1.10 and 1.1 compare as equal and 1.2 sorts above 1.10.
        /// </summary>
        public decimal Version { get; set; }
        public string Type { get; set; }
    }

    public class OrgDBO
    {
        public int OrganisationId { get; set; }
        public List<ModuleDBO> Modules { get; set; }
        
    }
    public class ModuleDBO
    {
        public int ModuleId { get; set; }
        public decimal Version { get; set; }
        public string Type { get; set; }
    }
    public class ApiRouteDTO
    {
        public int ModuleId { get; set; }
        public string Api { get; set; }
        public string Type { get; set; }

    }

    public class ApiRouteDetailDTO
    {
        public string Api { get; set; }
        public string Type { get; set; }
    }

    public class ModuleAPIDBO
    {
        public int ModuleId { get; set; }
        public List<ApiRouteDetailDTO> APIs { get; set; }
    }

    public class UsersHistoryDTO
    {
        public int UserId { get; set; }
        public string AppVersion { get; set; }
        public DateTime LastOpenedApp { get; set; }

    }
}

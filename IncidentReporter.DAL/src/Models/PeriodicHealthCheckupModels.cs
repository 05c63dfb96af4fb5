/*
 * Four shapes of a health checkup setup: a read row with creator and modifier names, the request
 * payload, the stored record and the response. Configuration is a raw string in the row and the
 * stored record but a Newtonsoft JObject in the request and response. Moving between the two forms
 * therefore needs a parse or a serialise step. Site ids appear only in the request and response
 * lists.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class HealthCheckupSetupDataRow
    {
        public int Id { get; set; }
        public int OrgId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ConfigJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string ModifiedByName { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// Payload to create or edit a health checkup setup: its configuration (stored as JSON) and the sites it applies
    /// to ([-1] for all sites).
    /// </summary>
    public class HealthCheckupSetupRequestDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject Config { get; set; }
        public List<int> SiteIds { get; set; }
    }

    public class HealthCheckupSetupDbo
    {
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Config is raw text and is not parsed or checked here, so text that is not valid JSON
        /// only fails once something parses it into a JObject.
        /// </summary>
        public string Config { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrgId { get; set; }
        public int Status { get; set; }
    }

    public class HealthCheckupSetupResponseDto
    {
        public int Id { get; set; }
        public int OrgId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject Config { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string ModifiedByName { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// SiteIds has no initializer, so it is null unless assigned.
        /// </summary>
        public List<int> SiteIds { get; set; }
    }
}

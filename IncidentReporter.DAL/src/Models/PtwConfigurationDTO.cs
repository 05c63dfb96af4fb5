/*
 * Shapes for permit configurations keyed by job type. A stored configuration and a create request
 * both carry the body as a parsed PtwConfigJson along with a list of site ids. An update request
 * carries the body as raw JSON text instead. The filter params narrow listings by site and job
 * type and give sort columns with their orders.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PtwConfigurationDTO
    {
        public int PtwConfigId { get; set; }
        public int OrganisationId { get; set; }
        public List<int> SiteIds { get; set; }
        public string SiteName { get; set; }
        public int JobTypeId { get; set; }
        public string JobType { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public PtwConfigJson PtwConfig { get; set; }
    }

    public class PtwConfigJson
    {
        public string JobType { get; set; }

        /// <summary>
        /// Newtonsoft skips this property in both directions, so it is never written into or read
        /// from the stored JSON body and stays null after deserialising unless code sets it.
        /// </summary>
        [JsonIgnore]
        public string TypeOfPermitName { get; set; }
        public List<Section> Sections { get; set; }
    }

    public class PtwConfigurationRequest
    {
		public List<int> SiteIds { get; set; }
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
        public PtwConfigJson PtwConfig { get; set; }
    }

    public class UpdatePtwConfigRequest
    {
        public int OrganisationId { get; set; }

        public int PtwConfigId { get; set; }

        public int? JobTypeId { get; set; }

        /// <summary>
        /// Holds the configuration as JSON text rather than a PtwConfigJson object, so it is
        /// carried through unparsed.
        /// </summary>
        public string PtwConfigJson { get; set; }

        public int CurrentUserId { get; set; }

        /// <summary>
        /// Defaults to the UTC time when the request object is constructed, not the time it is
        /// saved.
        /// </summary>
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    public class PtwConfigurationFilterParams
    {
        /// <summary>
        /// List of filter id's, the source for this list is site location level
        /// </summary>
        public List<int> SiteId { get; set; }
        public List<int> JobTypeIds { get; set; }
        public List<string> SortingColumns { get; set; }
        public List<string> SortingOrders { get; set; }
    }

    public class PtwConfigurationSites
    {
        public int? Id { get; set; }
        public int? SiteId { get; set; }
        public int? PtwConfigurationId { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}

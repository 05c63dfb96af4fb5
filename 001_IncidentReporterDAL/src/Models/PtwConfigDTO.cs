using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PtwConfigurationFilter
    {
        public List<int> Sites { get; set; }
        public List<int> JobTypeIds { get; set; }
    }
    public class PtwConfigurationByIdFilter
    {
        public int PtwId { get; set; }
    }
    public class PtwConfigurationDTO
    {
        public int PtwConfigId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Holds each distinct active site once, in query row order.
        /// </summary>
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// Comma-separated names, one per entry in SiteIds, in the same order.
        /// </summary>
        public string SiteName { get; set; }
        public int JobTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public PtwConfigJson PtwConfig { get; set; }
        public string JobType { get; set; }
    }
}

/*
 * Plain data shapes for incident sections and incident counts: a wrapper list of sections,
 * per-category and per-site counts, daily counts per site, one section entry with its checks,
 * files and table rows, and a row carrying an organisation's check configuration string. None has
 * behaviour beyond property storage and initialisers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Models
{
    public class IncidentSectionConfiguration
    {
        public List<IncidentSection> Sections { get; set; }
    }

    public class IncidentCategoryCount
    {
        public string CategoryName { get; set; }
        public int IncidentCount { get; set; }
    }

    public class MultiSiteIncidentCategoryCount
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string CategoryName { get; set; }
        public int IncidentCount { get; set; }
    }

    public class IncidentCountDTO
    {
        public int SiteId { get; set; }
        public DateTime IncidentDate { get; set; }
        public int Count { get; set; }
    }

    public class IncidentSectionEntry
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int Rank { get; set; }

        /// <summary>
        /// ChecksOrdered keeps the order items were added, which the dictionary below does not
        /// promise.
        /// </summary>
        public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();
        /// <summary>
        /// Keys are compared ignoring case, so "Name" and "name" reach one entry; with no setter,
        /// callers fill this instance instead of replacing it.
        /// </summary>
        public Dictionary<string, JToken> Checks { get; } =
            new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        public JToken Raw { get; set; }
        public List<FileDetail> SectionFiles { get; set; } = new List<FileDetail>();

        public bool IsSectionTable { get; set; }
        public JToken TableConfigRaw { get; set; }
        public List<JToken> TableRows { get; set; } = new List<JToken>();
    }

    public class IncidentChecksMigrationDTO
    {
        public int Id { get; set; }
        
        public int OrganisationId { get; set; }
        
        public string ConfigChecks { get; set; }
    }
}

using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The sections of an incident's check configuration, as ExportIncidentManagementPDFHelper reads them
    /// when it fills the incident PDF: SectionId → section, and check Id → check over all sections.
    /// </summary>
    public class IncidentSectionMap
    {
        public Dictionary<int, IncidentSectionEntry> Sections { get; } = new Dictionary<int, IncidentSectionEntry>();
        public Dictionary<string, JToken> AllChecks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
    }
}

using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    // Request and helper models of the incident (ticket) and incident-management BLLs, as those BLLs read them.

    /// <summary>The ticket export: the filter of the ticket list and the columns to write (IncidentsBLL.ExportIncidents).</summary>
    public class ExportIncidentsRequest : IncidentsFilter
    {
        public List<string> Column { get; set; } = new List<string>();
    }

    /// <summary>The columns a ticket export writes (IncidentsBLL.ConvertIncidentsToDataTableWithCustomColumns).</summary>
    public class ExportIncidentsFiltler
    {
        public List<string> Column { get; set; } = new List<string>();
    }

    /// <summary>An incident (FIR) of the incident-management module as it is asked to be created.</summary>
    public class IncidentManagementIncidentRequest
    {
        public DateTime? IncidentDateTime { get; set; }
        public int? SiteId { get; set; }
        public int? CategoryId { get; set; }
        public int? DepartmentId { get; set; }
        public string TreatmentOfInjury { get; set; }
        public string IncidentDescription { get; set; }
        public int OrganisationId { get; set; }
        public int? ReportedBy { get; set; }
        public int StatusId { get; set; }
        public bool IsSkipInvestigation { get; set; }
        public int? AreaId { get; set; }
        public JToken Checks { get; set; }
        public List<int> ProcessListIds { get; set; }
        public List<int> AssetIds { get; set; }
        public List<IncidentManagementApproverRequest> Approvers { get; set; }
    }

    public class IncidentManagementApproverRequest
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class UpdateIncidentManagementCategoryRequest
    {
        public int CategoryId { get; set; }
        public List<int> Sites { get; set; }
    }

    public class UpdateIncidentManagementCategorySitesRequest
    {
        public int CategoryId { get; set; }
        public List<int> Sites { get; set; }
    }

    public class UpdateIncidentManagementCategoryNameRequest
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
    }
}

/*
 * Holds the request, stored-row, site-link, filter and paged-result shapes for audit types, with
 * validation attributes only on the create request. The create request requires a name and a site
 * list. The update request has no attributes and adds ShortCode, so it passes model validation
 * with any field null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CreateAuditTypeRequestDTO
    {
        /// <summary>
        /// With its default settings, Required rejects a null, empty or whitespace-only name and
        /// reports the given key as the message.
        /// </summary>
        [Required(ErrorMessage = "AUDIT_TYPE_NAME_REQUIRED")]
        public string Name { get; set; }

        public string Description { get; set; }
        /// <summary>
        /// Required rejects only a null list, so an empty list passes.
        /// </summary>
        [Required(ErrorMessage = "SITE_IDS_REQUIRED")]
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
    }

    public class AuditTypeDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public string Description { get; set; }
        public int? OrganisationId { get; set; }
        public JToken Configuration { get; set; }
        /// <summary>
        /// Excluded from EF mapping, so it is neither read nor written with the row. It sits beside
        /// the JToken Configuration.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ConfigurationJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    public class AuditSiteTypeDBO
    {
        public int AuditTypeId { get; set; }
        public int SiteId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
    }
    public class UpdateAuditTypeRequestDTO
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ShortCode { get; set; }
        public List<int> SiteIds { get; set; }
        public JToken Configuration { get; set; }
    }

    public class AuditTypeFilterDTO
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// Both sorting lists start empty rather than null, so a filter built without sorting can
        /// still be enumerated. SiteId has no default and may be null.
        /// </summary>
        public List<string> SortingColumn { get; set; } = new List<string>();
        public List<string> SortingOrder { get; set; } = new List<string>();
        public List<int> SiteId { get; set; }
        public int? UserId { get; set; }
    }

    public class AuditTypeListResult
    {
        public List<AuditTypeDBO> AuditTypes { get; set; }
        public int TotalCount { get; set; }
    }

}

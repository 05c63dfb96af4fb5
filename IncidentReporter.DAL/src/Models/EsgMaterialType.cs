using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// ESG Material Type Database Entity
    /// Stores ESG (Environmental, Social, Governance) material type configurations
    /// </summary>
    public class EsgMaterialType
    {
        /// <summary>
        /// Primary key - Unique identifier for the ESG material type
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the ESG material category (e.g., Natural Gas, Electricity, Water)
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Foreign key - References the organization this ESG material type belongs to
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// JSON configuration field - Stores dynamic field configuration and settings
        /// Database stores as JSON string
        /// </summary>
        public string Configuration { get; set; }

        /// <summary>
        /// JSON configuration string
        /// This property is not mapped to the database (NotMapped)
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ConfigurationJson { get; set; }

        /// <summary>
        /// Timestamp when this ESG material type was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// User ID of the person who created this ESG material type
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Timestamp of the last modification
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// User ID of the person who last modified this ESG material type
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Record status
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// ShortCode has no documented length or uniqueness rule in this model.
        /// </summary>
        public string ShortCode { get; set; }
    }

    /// <summary>
    /// ESG Site Type Database Entity
    /// Maps ESG material types to specific sites (many-to-many relationship)
    /// </summary>
    public class EnergySiteTypeDBO
    {
        /// <summary>
        /// Foreign key - References the ESG material type (EsgMaterialType.Id)
        /// </summary>
        public int TypeId { get; set; }

        /// <summary>
        /// Foreign key - References the site (SiteDetailsDBO.Id)
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Timestamp when this mapping was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// User ID of the person who created this mapping
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Timestamp of the last modification
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// User ID of the person who last modified this mapping
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Record status
        /// </summary>
        public int Status { get; set; }
    }

    #region DTO
    /// <summary>
    /// This differs from the create DTO by adding ShortCode.
    /// </summary>
    public class UpdateEnergyTypeRequestDTO
    {
        public string TypeName { get; set; }
        public List<int> SiteIds { get; set; }
        public Newtonsoft.Json.Linq.JToken Configuration { get; set; }
        public string ShortCode { get; set; }
    }
    
    /// <summary>
    /// TotalCount is the count before paging, not the length of Categories.
    /// </summary>
    public class EnergyTypeListResult
    {
        public List<EsgMaterialType> Categories { get; set; }
        public int TotalCount { get; set; }
    }
    public class AuditLogEnergyTypeDTO
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        /// <summary>
        /// Config is a JObject, so a configuration that is not a JSON object cannot be placed here.
        /// </summary>
        public JObject Config { get; set; }

    }

    public class EnergyHistoryFilterDTO
    {
        /// <summary>
        /// Defaults give page 1 of 10 when the client omits paging.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageLimit { get; set; } = 10;
    }
    #endregion
}

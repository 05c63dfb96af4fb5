namespace IncidentReporter.DAL.Models
{
	using System;
	using Newtonsoft.Json.Linq;

	/// <summary>
	/// Model showing Health V2 Request's table schema.
	/// </summary>
	public class HealthV2Dbo
    {
        /// <summary>
        /// Gets or sets a value indicating whether ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets HealthState.
        /// </summary>
        public string HealthState { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether health status.
        /// </summary>
        public int HealthStateTypeId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether linked incident.
        /// </summary>
        public int? LinkedIncidentId { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether modified on.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Audit log data structure for health v2.
    /// maintain any additonal/optional objects
    /// in this layer.
    /// </summary>
    public class AuditLogHealthV2Dbo
    {
        /// <summary>
        /// Gets or sets Checks.
        /// </summary>
        public JToken Checks { get; set; }
    }

    /// <summary>
    /// Model showing Health Request's short codes for organisation,  site and process.
    /// </summary>
    public class HealthV2ShortCodesDto
    {
        /// <summary>
        /// Gets or sets organisation short code for custom UID generation.
        /// </summary>
        public string OrganisationShortCode { get; set; }

        /// <summary>
        /// Gets or sets site short code for custom UID generation.
        /// </summary>
        public string SiteShortCode { get; set; }

        /// <summary>
        /// Gets or sets category short code for custom UID generation.
        /// </summary>
        public string CategoryShortCode { get; set; }
    }
}

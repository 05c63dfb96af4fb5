namespace IncidentReporter.DAL.Models
{
	using System;

	/// <summary>
	/// Model to poll Organisation statuses.
	/// </summary>
	public class HealthOrganisationStatusDBO
    {
        /// <summary>
        /// Gets or sets Id, the key of this status row. The class also carries Position as a
        /// separate value, so ordering statuses by Id is not the same as ordering them by Position.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets PastTenseName.
        /// </summary>
        public string PastTenseName { get; set; }

        /// <summary>
        /// Gets or sets Position.  
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedOn.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int? ModifiedBy { get ; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public int Status { get; set; }
    }
}

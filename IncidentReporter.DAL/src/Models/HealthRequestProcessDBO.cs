namespace IncidentReporter.DAL.Models
{
	using System;

	/// <summary>
	/// Health Request process DBO.
	/// </summary>
	public class HealthRequestProcessDBO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets HealthRequestId.
        /// </summary>
        public int HealthRequestId { get; set; }

        /// <summary>
        /// Gets or sets ProcessListId.
        /// </summary>
        public int ProcessListId { get; set; }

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
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public RecordStatus Status { get; set; }
    }
}

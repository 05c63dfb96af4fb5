namespace IncidentReporter.DAL.Models
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// model for draft health record reminder configuration.
	/// </summary>
	public class DraftHealthRecordReminderConfig
    {
        /// <summary>
        /// Gets or sets Roles.
        /// </summary>
        public List<int> Roles { get; set; }

        /// <summary>
        /// Gets or sets Health Record Statuses.
        /// </summary>
        public List<int> HealthRecordStatuses { get; set; }
    }

    /// <summary>
    /// user draft health records dto.
    /// </summary>
    public class UserDraftHealthRecordsDTO
    {
        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets DisplayName.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets Email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets Health Record Ids.
        /// </summary>
        public List<int> DraftHealthRecordIds { get; set; }
    }

    /// <summary>
    /// Health draft reminder response.
    /// </summary>
    public class HealthDraftReminderResponseDto
    {
        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets DisplayName.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets Email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets HealthRecordId.
        /// </summary>
        public int HealthRecordId { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn. 
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets Site.
        /// </summary>
        public int Site { get; set; }

        /// <summary>
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets Health Type Name.
        /// </summary>
        public string TypeName { get; set; }
    }
}

namespace IncidentReporter.DAL.Models
{
	using System;

	/// <summary>
	/// Health top layer model for child tables or extended tables.
	/// </summary>
	public class HealthExtendedDBO
    {
        /// <summary>
        /// Gets or sets Patient Type. 1 for Person and 2 for Company.
        /// </summary>
        public PatientType PatientType { get; set; }

        /// <summary>
        /// Gets or sets PatientId.
        /// </summary>
        public int? PatientId { get; set; }

        /// <summary>
        /// Gets or sets SupervisorId.
        /// </summary>
        public int? SupervisorId { get ; set; }

        /// <summary>
        /// Gets or sets TypeOfIllnessId.
        /// </summary>
        public int? TypeOfIllnessId { get; set; }

        /// <summary>
        /// Gets or sets TypeOfIllnessName.
        /// </summary>
        public string TypeOfIllnessName { get; set; }

        /// <summary>
        /// Gets or sets Patient Name.
        /// </summary>
        public string PatientName { get; set; }

        /// <summary>
        /// Gets or sets Patient Company Name.
        /// </summary>
        public string PatientCompany { get; set; }
    }

    /// <summary>
    /// Model for the type of illness drop down.
    /// </summary>
    public class IllnessDropDownDTO
    {
        /// <summary>
        /// Gets or sets TypeOfIllnessId.
        /// </summary>
        public int? TypeOfIllnessId { get; set; }

        /// <summary>
        /// Gets or sets TypeOfIllnessName.
        /// </summary>
        public string TypeOfIllnessName { get; set; }
    }
}

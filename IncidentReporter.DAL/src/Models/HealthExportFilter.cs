namespace IncidentReporter.DAL.Models
{
	using System.Collections.Generic;

	/// <summary>
	/// Health export filter to maintain list of selected columns with filters.
	/// </summary>
	public class HealthExportFilter : HealthFilterDTO
    {
        /// <summary>
        /// Gets or sets Column.
        /// </summary>
        public List<string> Column { get; set; }
    }
}

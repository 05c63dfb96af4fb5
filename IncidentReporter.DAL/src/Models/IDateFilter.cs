using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Exposes FromDate / ToDate for date-range filtering.
    /// </summary>
    public interface IDateFilter
    {
        /// <summary>
        /// Both are nullable, so either end of the range may be left open.
        /// </summary>
        DateTime? FromDate { get; set; }
        DateTime? ToDate   { get; set; }
    }
}

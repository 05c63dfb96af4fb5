/*
 * Two shapes: a named dashboard for an organisation, and the checks tied to a dashboard held as
 * one string; both carry creator, last modifier, their times and an integer status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class DashboardChecksDbo
    {
        /// <summary>
        /// Every property here, Id included, is nullable, so a value never set reads as null rather
        /// than 0 or DateTime.MinValue.
        /// </summary>
        public int? Id { get; set; }

        public int? DashboardId { get; set; }

        public int? OrganisationId { get; set; }

        public string Checks { get; set; }

        public int? CreatedBy { get; set; }

        public DateTime? CreatedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public int? Status { get; set; }
    }

    public class DashboardDbo
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string Name { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? Status { get; set; }
    }
}

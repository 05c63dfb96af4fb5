/*
 * Holds permit records and summaries: company users tied to a permit, active counts, shift
 * timings, a stats key, job type links, status counts, dashboard totals, permit-to-status links
 * and a month/year range filter for staff stats. Most types are flat field sets.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class PtwCompanyUserDBO
    {
        /// <summary>
        /// Id, PtwId and OrganisationId are non-nullable, so they read 0 when unset. The audit
        /// fields are nullable.
        /// </summary>
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string UserEmail { get; set; }
        public int PtwId { get; set; }
        public int OrganisationId { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }

    }

    public class ActivePtwByUserDTO
    {
        public int ActivePtwCount { get; set; }
    }
    public class PtwShiftTiming
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// EndTime is a string while the start is kept as whole hours in an int. A start of 7 means
        /// hour 7.
        /// </summary>
        public string EndTime { get; set; }
        public int StartTimeHours { get; set; }
    }
    /// <summary>
    /// The four fields together form one key. CreatedOn is a full DateTime, so two entries for the
    /// same day with different times are different keys.
    /// </summary>
    public class TotalPtwStatsKey
    {
        public int OrganisationId { get; set; }
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class CompanyUsersDTO
    {
        public string CompanyName { get; set; }
        public string UserEmail { get; set; }
    }

    /// <summary>
    /// Links one job type to a list of other job type ids. The list is null unless set.
    /// </summary>
    public class NightWorkAssociatedJobType
    {
        public int JobTypeId { get; set; }
        public List<int> AssociatedJobTypeIds { get; set; }
    }

    public class PermitToWorkStatusCountDTO
    {
        /// <summary>
        /// Nullable counts, so null (no value) can be told apart from 0.
        /// </summary>
        public int? LivePtwCount { get; set; }
        public int? PendingPtwCount { get; set; }
    }


    public class PtwStatusCountsResponseDTO
    {
        /// <summary>
        /// Same nullable shape as PermitToWorkStatusCountDTO but with different property names, so
        /// values must be copied across explicitly.
        /// </summary>
        public int? TotalLivePtwsCount { get; set; }
        public int? TotalPendingPtwsCount { get; set; }
    }

    public class PermitToWorkDashboardCountsDTO
    {
        /// <summary>
        /// Counts are plain ints and default to 0. The site is nullable, so a row can have no site.
        /// </summary>
        public int PermitRaised { get; set; }
        public int PermitClosed { get; set; }
        public int PermitApproved { get; set; }
        public int PermitIssued { get; set; }
        public int PermitReviewed { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class PermitToWorkStatusMapped
    {
        public int PermitId { get; set; }
        /// <summary>
        /// Nullable, so a permit can map to no status.
        /// </summary>
        public int? PermitStatusId { get; set; }
    }
    public class FieldstaffStatsFilter
    {
        public int? UserId { get; set; }
        /// <summary>
        /// Months are strings and years are nullable ints. A start of ("Mar", 4) is not checked
        /// against the end, and nothing here confirms the values are valid.
        /// </summary>
        public string StartMonth { get; set; }
        public int? StartYear { get; set; }
        public string EndMonth { get; set; }
        public int? EndYear { get; set; }
    }
}

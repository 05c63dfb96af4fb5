using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.NumberedRecords
{
    /// <summary>
    /// What the numbered record modules (R5 to R12) have in common: each has a header row (rN), a checks row (rN_checks)
    /// and a list filter with the same members, only the state and record-id columns carry the module's name. Each
    /// module's DTO implements these, so one business layer serves them all.
    /// </summary>
    public interface INumberedRecordRow
    {
        int Id { get; set; }
        string Uid { get; set; }
        int OrganisationId { get; set; }
        int SiteId { get; set; }
        int CategoryId { get; set; }
        string State { get; set; }
        int StateTypeId { get; set; }
        DateTime CreatedOn { get; set; }
        DateTime ModifiedOn { get; set; }
        int CreatedBy { get; set; }
        int ModifiedBy { get; set; }
        RecordStatus Status { get; set; }
    }

    public interface INumberedRecordChecksRow
    {
        int RecordId { get; set; }
        int OrganisationId { get; set; }
        string Checks { get; set; }
        string ActionChecks { get; set; }
        string ListPageChecks { get; set; }
        string TransitionHistory { get; set; }
        DateTime CreatedOn { get; set; }
        DateTime ModifiedOn { get; set; }
        int CreatedBy { get; set; }
        int ModifiedBy { get; set; }
        RecordStatus Status { get; set; }
    }

    public interface INumberedRecordFilter
    {
        List<int> SiteIds { get; set; }
        bool ShowPendingWithMe { get; set; }
        List<int> PendingWithMeIds { get; set; }
        int? PageNumber { get; set; }
        int? PageLimit { get; set; }
    }

    /// <summary>
    /// The checks of a numbered record as the audit log keeps them.
    /// </summary>
    public class AuditLogNumberedRecordDbo
    {
        public JToken Checks { get; set; }
    }
}

/*
 * Holds one log record with its related incidents, activities and history as plain settable
 * properties, with no behaviour, so any agreement between fields is kept by the code that fills
 * it.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class LogsDBO
    {
        /// <summary>
        /// Nullable, so a record can exist without an Id; every nullable field here stays null
        /// until something sets it.
        /// </summary>
        public long? Id { get; set; }
        public string LogUid { get; set; }
        public int? UserId { get; set; }
        public string Application { get; set; }
        public int? OrganisationId { get; set; }
        public string LogDescription { get; set; }
        public string ResolvedBy { get; set; }
        public int? LogTypeId { get; set; }
        public int? OwnerId { get; set; }
        public int? ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public DateTime? LogCreatedOn { get; set; }
        /// <summary>
        /// Status is a RecordStatus, while LogStatus below is a separate IncidentStatus, so setting
        /// one leaves the other unchanged.
        /// </summary>
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModuleName { get; set; }
        public string ReportedBy { get; set; }
        public string LogType { get; set; }
        public string OrganisationName { get; set; }
        public IncidentStatus? LogStatus { get; set; }
        public string LogMessage { get; set; }
        public List<IncidentDBO> SimilarIncidents { get; set; }
        /// <summary>
        /// Typed as object, so any value fits; LogDataString is its own property and is not filled
        /// from this one.
        /// </summary>
        public object LogData { get; set; }
        public string LogDataString { get; set; }
        /// <summary>
        /// Nothing here keeps this count equal to the size of SimilarIncidents.
        /// </summary>
        public int? SimilarIncidentsCount { get; set; }
        /// <summary>
        /// Not nullable, so it reads false unless set.
        /// </summary>
        public bool ResolveSimilarIncidents { get; set; }
        public DateTime? LogDateTime { get; set; }
        public List<ActivityDBO> Activities { get; set; }
        public DateTime? Created { get; set; }
        public string UserIds { get; set; }
        public Severity? Severity { get; set; }
        public DateTime? TargetDate { get; set; }
        public SeverityConfig SeverityConfig { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public List<IncidentHistoryDBO> IncidentHistory { get; set; }
        public string UpdateSimilarIncidents { get; set; }
        public int? ResolvedById { get; set; }
        public DateTime? AssignedOn { get; set; }
        public string TraceId { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // A training need identification (TNI) and its links, as CoursesBLL writes them
    // (training_need_identification, _courses, _roles, _history).

    public class TrainingNeedIdentificationDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string Uid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class TrainingNeedIdentificationCourseDBO
    {
        public int TrainingNeedIdentificationId { get; set; }
        public int CourseId { get; set; }
        /// <summary>1 when the course gets a batch.</summary>
        public int IsEnabled { get; set; }
        public string Remark { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }

    public class TrainingNeedIdentificationRoleDBO
    {
        public int TrainingNeedIdentificationId { get; set; }
        public int RoleId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }

    /// <summary>A comment of a TNI's history (the audit comments of its changes).</summary>
    public class TniHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public TniCommentEntityType EntityType { get; set; }
        public string Comment { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
    }

    /// <summary>A TNI's audited values, as text.</summary>
    public class AuditLogTniDTO
    {
        public string TniName { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Roles { get; set; }
        public string Courses { get; set; }
        public string Remarks { get; set; }
    }

    public class TniDropdownDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A TNI of the list, with the names of its courses.</summary>
    public class TniListItemDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public List<string> CourseNames { get; set; }
    }

    /// <summary>A page of TNIs and the count of all that match the filter.</summary>
    public class TniListDTO
    {
        public List<TniListItemDTO> Tnis { get; set; }
        public int TotalCount { get; set; }
    }
}

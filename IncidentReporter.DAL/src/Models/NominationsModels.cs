/*
 * Rows for nominations and their statuses, plus the id-and-status rows of each mapping table
 * (sites, departments, courses, users). These are read so that the stored links can be compared
 * with the ids in a request. The nomination and mapping rows type Status as RecordStatus, while
 * the status lookup row uses an int.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class NominationStatusDbo
    {
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int Status { get; set; }
    }

    public class NominationsDbo
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// This links to a NominationStatusDbo row by its Id.
        /// </summary>
        public int NominationStatusId { get; set; }
        public int OrganisationId { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// This is the training need identification record that the nomination belongs to.
        /// </summary>
        public int TrainingNeedIdentificationId { get; set; }
        public string Uid { get; set; }
    }

    // Rows of the nomination's mapping tables, read to sync them with a request.

    public class NominationSiteDbo
    {
        /// <summary>
        /// Each mapping row's Id is that link row's own key, separate from the SiteId, DepartmentId
        /// or CourseId it points to.
        /// </summary>
        public int Id { get; set; }
        public int SiteId { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class NominationDepartmentDbo
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class NominationCourseDbo
    {
        public int Id { get; set; }
        public int CourseId { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class NominationUserDbo
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The user link also carries CourseId, so one user can appear once for each course.
        /// </summary>
        public int CourseId { get; set; }
        public RecordStatus Status { get; set; }
    }
}

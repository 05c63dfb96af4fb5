/*
 * Plain data shapes for the course and training-batch side of the data layer. They cover batch,
 * participant, faculty, contractor and schedule rows, the filters that list them, and the
 * dashboard, progress and export results built from them. None of the classes has behaviour: each
 * is a set of public auto-properties that callers fill and read. A few shapes nest others instead
 * of pointing at them by id, such as the export bundle holding its header and row lists, and a
 * department batch holding its roles. No list property has an initializer, so every list starts
 * null and readers must handle null as well as empty.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One participant in a batch, flattened with its batch, course and site. UserId is the only
    /// nullable key, so a participant can exist without a linked user. Attendance is plain text
    /// here, unlike the AttendanceEnum used by BatchParticipantsDBO and the export rows.
    /// </summary>
    public class AllocatedParticipantDto
    {
        public string Attendance { get; set; }
        public int AttendanceMarkedBy { get; set; }
        /// <summary>
        /// Not nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime AttendanceMarkedOn { get; set; }
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public string Email { get; set; }
        public string EmpCode { get; set; }
        public int Id { get; set; }
        public bool IsAdditionalParticipant { get; set; }
        public string ParticipantName { get; set; }
        public int SiteId { get; set; }
        public DateTime StartDate { get; set; }
        public int? UserId { get; set; }
    }

    /// <summary>
    /// A job row for one batch; Status is a bare int, so its meaning is not fixed by this class.
    /// </summary>
    public class BatchAttendanceDocumentExtractorJobsDto
    {
        public int BatchId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// Gathers what a batch attendance notification needs into one object: the sheet path plus the
    /// batch, course, organisation and creator ids.
    /// </summary>
    public class BatchAttendanceNotificationDto
    {
        public string AttendanceSheetPath { get; set; }
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public int CourseId { get; set; }
        public int CreatedBy { get; set; }
        public int OrganisationId { get; set; }
    }

    /// <summary>
    /// A batch id with its roles; GetBatchesByDepartmentResponseDTO returns a list of these. Roles
    /// is null until assigned, so code adding a role must create the list first.
    /// </summary>
    public class BatchByDepartmentDTO
    {
        public int BatchId { get; set; }
        public List<TniRolesDTO> Roles { get; set; }
    }

    public class BatchCompanyDTO
    {
        public string CompanyName { get; set; }
        public int Id { get; set; }
    }

    public class BatchContractorUserDTO
    {
        public string DisplayName { get; set; }
        public int Id { get; set; }
    }

    /// <summary>
    /// Links one contractor company (PtwCompanyId) to a batch, with audit fields. Status uses the
    /// RecordStatus enum here, while BatchFacultiesDBO and BatchParticipantsDBO keep Status as a
    /// bare int.
    /// </summary>
    public class BatchContractorsDBO
    {
        public int BatchId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int PtwCompanyId { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// Everything one batch export needs, in a single object: the header, three row lists, and the
    /// organisation's name and banner path. Each list is null until assigned, so an exporter should
    /// read a null list as no rows.
    /// </summary>
    public class BatchExportDataDTO
    {
        public BatchExportDetailsDTO Details { get; set; }
        public List<BatchExportParticipantDTO> Participants { get; set; }
        public List<BatchExportContractorDTO> Contractors { get; set; }
        public List<BatchExportFacultyDTO> Faculties { get; set; }
        public string OrganisationName { get; set; }
        public string OrganisationBannerPath { get; set; }
    }

    /// <summary>
    /// One face recognition result for a batch participant: the annotated image path and whether
    /// the participant was recognized. BatchParticipantRecognizedPhotosDBO points back to such a
    /// record through BatchFaceRecognitionId.
    /// </summary>
    public class BatchFaceRecognitionDBO
    {
        public int BatchId { get; set; }
        public string AnnotatedImagePath { get; set; }
        public int BatchParticipantId { get; set; }
        public bool IsRecognized { get; set; }
        public int CreatedBy { get; set; }
    }

    /// <summary>
    /// A faculty member assigned to a batch. UserId is nullable while UserUid and DisplayName are
    /// strings, so a faculty row can carry a name without a numeric user id.
    /// </summary>
    public class BatchFacultiesDBO
    {
        public int ModifiedBy { get; set; }
        public int Id { get; set; }
        public int BatchId { get; set; }
        public int CreatedBy { get; set; }
        public int? UserId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
        public string UserUid { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Filters for listing batches. Every list filter starts null, and FromDate and ToDate are
    /// nullable so either can be omitted. PageNumber and PageLimit are plain ints, so a caller that
    /// omits them sends 0.
    /// </summary>
    public class BatchFilters
    {
        public List<int> SiteId { get; set; }
        public List<int> CourseId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int> OrgId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> FacultyUserId { get; set; }
        /// <summary>
        /// A nullable bool has three states: true, false, or null when not set.
        /// </summary>
        public bool? IsOnlineTraining { get; set; }
        public List<int> UserIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, and nothing here keeps them the same
        /// length. Code that pairs a column with its order by index must check both counts.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    /// <summary>
    /// Contact details of one batch participant. UserId is nullable, as on the other participant
    /// shapes, so a contact can have an email and name but no user id.
    /// </summary>
    public class BatchParticipantContactDto
    {
        public string Email { get; set; }
        public string ParticipantName { get; set; }
        public int? UserId { get; set; }
    }

    /// <summary>
    /// Ties a cropped image of one participant to a face recognition record and a batch participant
    /// row. UpdateBatchParticipantRecognizedPhotosDTO carries a list of these.
    /// </summary>
    public class BatchParticipantRecognizedPhotosDBO
    {
        public int UserId { get; set; }
        public int BatchFaceRecognitionId { get; set; }
        public int BatchParticipantId { get; set; }
        public bool IsRecognized { get; set; }
        public string ParticipantName { get; set; }
        public string UserCroppedImage { get; set; }
    }

    public partial class BatchParticipantsDBO
    {
        public int BatchId { get; set; }
        public int? UserId { get; set; }
        public string ParticipantCourseStatus { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        public string ParticipantName { get; set; }
        public string EmpCode { get; set; }
        /// <summary>
        /// Id is nullable while every other key here is not, so a row not yet saved can carry a
        /// null Id.
        /// </summary>
        public int? Id { get; set; }
        public string CompanyName { get; set; }
        public int CourseBatchesId { get; set; }
        public int CreatedSource { get; set; }
        public int NominatedBy { get; set; }
        public int ParticipantId { get; set; }
        public int ParticipantType { get; set; }
        /// <summary>
        /// Nullable AttendanceEnum, so null stays distinct from every enum value. The
        /// AttendanceMarkedOn beside it is not nullable and reads DateTime.MinValue when unset.
        /// </summary>
        public AttendanceEnum? Attendance { get; set; }
        public int AttendanceMarkedBy { get; set; }
        public DateTime AttendanceMarkedOn { get; set; }
        public int BatchStatus { get; set; }
        public bool IsAdditionalParticipant { get; set; }
        /// <summary>
        /// Marks, PreMarks, PostMarks and Result are strings, not numbers, so any arithmetic on
        /// them needs parsing first.
        /// </summary>
        public string Marks { get; set; }
        public string PreMarks { get; set; }
        public string PostMarks { get; set; }
        public string Remarks { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// InchargeId and InchargeSignedDate are both nullable and set independently; nothing here
        /// requires a signed date to come with an incharge id.
        /// </summary>
        public int? InchargeId { get; set; }
        public DateTime? InchargeSignedDate { get; set; }
    }

    /// <summary>
    /// The values needed to insert one batch under a course and a TNI. The new batch's id is not
    /// part of it.
    /// </summary>
    public class CourseBatchInsertDto
    {
        public int CourseId { get; set; }
        public string BatchName { get; set; }
        public DateTime StartDate { get; set; }
        public int TrainingNeedIdentificationId { get; set; }
    }

    /// <summary>
    /// A site link of a scheduled batch (batch_sites).
    /// </summary>
    public class BatchSiteInsertDto
    {
        public int BatchId { get; set; }
        public int SiteId { get; set; }
    }

    /// <summary>
    /// The returned form of a batch: the insert fields plus BatchId, BatchStatus and CourseName.
    /// </summary>
    public class CourseBatchResponseDto
    {
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public int BatchStatus { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public DateTime StartDate { get; set; }
        public int TrainingNeedIdentificationId { get; set; }
    }

    /// <summary>
    /// Four whole-number counts for the course dashboard; MultiSiteCourseDashboardCountsDTO wraps
    /// one per site. ManHoursTrained is an int, so it holds whole hours only.
    /// </summary>
    public class CourseDashboardCountsDTO
    {
        public int CriteriaBasedPeopleTrained { get; set; }
        public int ManHoursTrained { get; set; }
        public int PeopleTrained { get; set; }
        public int SiteUserCount { get; set; }
    }

    /// <summary>
    /// Paging, site, online flag, search and sorting for course lists. It uses the same separate
    /// SortingColumn/SortingOrder lists as BatchFilters.
    /// </summary>
    public class CourseFilters
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> SiteIds { get; set; }
        public bool? IsOnlineTraining { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    /// <summary>
    /// StartDate and CourseHrs are not nullable, so a mapping always has them, while EndDate and
    /// BatchSize may be null. Holidays is a single string, not a list.
    /// </summary>
    public class CourseMappingDto
    {
        public string CourseName { get; set; }
        public int CourseHrs { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? BatchSize { get; set; }
        public string Holidays { get; set; }
    }

    /// <summary>
    /// A course schedule row joined with its course, organisation, site and faculty names. Almost
    /// every field is nullable, so a partly filled object can be passed around. CreatedOn and
    /// ModifiedOn are not nullable and read DateTime.MinValue when unset. The class carries both
    /// single SiteId/FacultyUserId values and the SiteIds/FacultyUserIds lists.
    /// CourseScheduleSiteDTO and CourseScheduleFacultyDTO hold one schedule-to-site or
    /// schedule-to-faculty pair per object.
    /// </summary>
    public class CourseScheduleDBO
    {
        public int? Id { get; set; }
        public int? CourseScheduleId { get; set; }
        public int? CourseId { get; set; }
        public string CourseName { get; set; }
        public string CourseShortCode { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? NextScheduleDate { get; set; }
        /// <summary>
        /// Frequency uses the CourseScheduleFrequency enum. NextScheduleDate is stored next to it,
        /// and nothing in this class works it out.
        /// </summary>
        public CourseScheduleFrequency? Frequency { get; set; }
        public int? NumberOfSessions { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus? Status { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public string SiteShortCode { get; set; }
        public int? FacultyUserId { get; set; }
        public string FacultyUserName { get; set; }
        public string WhatsappNumber { get; set; }
        public string CountryCode { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> FacultyUserIds { get; set; }
        public bool? FacultyUserNotification { get; set; }
        /// <summary>
        /// StartTime and EndTime are TimeSpan values kept apart from the StartDate date; Timer is a
        /// separate nullable int.
        /// </summary>
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int? Timer { get; set; }
    }

    /// <summary>
    /// Implements IDateFilter and holds two date pairs, StartDate/EndDate and FromDate/ToDate; this
    /// class does not decide which pair a query reads. DueToday is a full nullable DateTime, not a
    /// flag.
    /// </summary>
    public class DashboardCountFilters : IDateFilter
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public List<int> SiteId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int? SiteType { get; set; }
        public DateTime? DueToday { get; set; }
    }

    /// <summary>
    /// One page of TNI progress rows, with TotalRecordCount for the whole result. A pager can
    /// derive the page count from it: 45 records at a page limit of 20 gives 3 pages.
    /// </summary>
    public class GetAllTNIProgressResponseDTO
    {
        public List<TNIProgressResponseDTO> TNIProgress { get; set; }
        public int TotalRecordCount { get; set; }
    }

    /// <summary>
    /// Every id is nullable and DepartmentIds starts null, so a request can name any mix of TNI,
    /// course, batch and departments.
    /// </summary>
    public class GetBatchParticipantsByDepartmentRequestDTO
    {
        public int? TrainingNeedIdentificationId { get; set; }
        public int? CourseId { get; set; }
        public int? BatchId { get; set; }
        public List<int> DepartmentIds { get; set; }
    }

    /// <summary>
    /// Same optional TNI and course ids as the participant request, plus site and department lists
    /// and an optional date range.
    /// </summary>
    public class GetBatchesByDepartmentRequestDTO
    {
        public int? TrainingNeedIdentificationId { get; set; }
        public int? CourseId { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    /// <summary>
    /// Per-person course dashboard counts: trainings pending and completed, and course criteria in
    /// total versus completed. All default to 0.
    /// </summary>
    public class IndividualCourseDashboardCountsDTO
    {
        public int TrainingsPending { get; set; }
        public int TrainingsCompleted { get; set; }
        public int CourseCriteriaCount { get; set; }
        public int CourseCriteriaCompletedCount { get; set; }
    }

    /// <summary>
    /// A participant found in another batch, with that batch's name and start date. UserId is a
    /// plain int here, unlike the nullable UserId on most participant shapes.
    /// </summary>
    public class OtherBatchParticipantDTO
    {
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public string EmpCode { get; set; }
        public int ParticipantId { get; set; }
        public DateTime StartDate { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// One row of the participant training report, with the person, TNI, course, batch, site and
    /// marks. DeptNamesAgg is a single string while DepartmentNames and SiteNames are lists, and
    /// nothing in this class fills the lists from that string.
    /// </summary>
    public class ParticipantTrainingDBO
    {
        public int UserId { get; set; }
        public int? NominationId { get; set; }
        public string UserName { get; set; }
        public string EmpCode { get; set; }
        public string FatherName { get; set; }
        public DateTime? DateOfJoining { get; set; }
        public string Designation { get; set; }
        public string TNIName { get; set; }
        public int? CourseId { get; set; }
        public string CourseName { get; set; }
        public int? BatchId { get; set; }
        public string BatchName { get; set; }
        public string BatchStatus { get; set; }
        public DateTime? StartDate { get; set; }
        public string Mode { get; set; }
        public string TrainingStatus { get; set; }
        public string SiteName { get; set; }
        public string PreMarks { get; set; }
        public string PostMarks { get; set; }
        public string DeptNamesAgg { get; set; }
        public List<string> DepartmentNames { get; set; }
        public List<string> SiteNames { get; set; }
    }

    /// <summary>
    /// Filters for the participant training report. OrganisationId is a plain int, so it is always
    /// sent, as 0 if unset. The lists start null and the dates are nullable.
    /// </summary>
    public class ParticipantTrainingFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> UserIds { get; set; }
        public List<int> CourseIds { get; set; }
        public List<int> ParticipantsCourseStatus { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int> TniIds { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int OrganisationId { get; set; }
        public List<int> RollRoleIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public List<string> Column { get; set; }
        /// <summary>
        /// A list of OnOffRoll values, so one request can ask for both kinds at once.
        /// </summary>
        public List<OnOffRoll> Roll { get; set; }
    }

    /// <summary>
    /// A default training batch setting keyed by organisation, site, role and user type, pointing
    /// at a course and a TrainingBatchId. Every field is a non-nullable int or date.
    /// </summary>
    public class PwaDefaultCourseBatchDBO
    {
        public int CourseId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int OrgId { get; set; }
        public int RoleId { get; set; }
        public int SiteId { get; set; }
        public int Status { get; set; }
        public int TrainingBatchId { get; set; }
        public int UserType { get; set; }
    }

    /// <summary>
    /// Two lists of participant ids moving in opposite directions between SourceBatchId and
    /// TargetBatchId. Either list may be null or empty, and the class does not stop the same id
    /// appearing in both.
    /// </summary>
    public class SwapParticipantsRequestDTO
    {
        public List<int> ParticipantIdsFromSourceToTarget { get; set; }
        public int TargetBatchId { get; set; }
        public int SourceBatchId { get; set; }
        public List<int> ParticipantIdsFromTargetToSource { get; set; }
    }

    /// <summary>
    /// BatchSize is a plain int here, unlike the nullable BatchSize on CourseMappingDto.
    /// </summary>
    public class TniCourseBatchDto
    {
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public int BatchSize { get; set; }
        public int CourseId { get; set; }
    }

    /// <summary>
    /// Paging, TNI, role and course lists, search and sorting for the TNI progress list; the lists
    /// start null.
    /// </summary>
    public class TniProgressFilters
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> TniIds { get; set; }
        public List<int> RoleIds { get; set; }
        public List<int> CourseIds { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    /// <summary>
    /// CompletedParticipants and TotalParticipantsTrained are strings while the other counts are
    /// ints, so those two cannot be summed without parsing. BatchSummaryResponseDTO carries most of
    /// the same fields.
    /// </summary>
    public class TrainingRegisterSummaryCountsV2DTO
    {
        public int BatchTrainingManHours { get; set; }
        public string CompletedParticipants { get; set; }
        public int ContractorParticipantsCount { get; set; }
        public bool IsBatchCompleted { get; set; }
        public int ParticipantCount { get; set; }
        public string TotalParticipantsTrained { get; set; }
        public int TotalTrainingCompletedCount { get; set; }
        public int TotalTrainingManHours { get; set; }
        public int UserContractorParticipantsCount { get; set; }
        public int UserEmployeeParticipantsCount { get; set; }
    }

    /// <summary>
    /// Maps one user to one contractor company through PtwCompanyId, the same key
    /// BatchContractorsDBO uses to tie companies to batches.
    /// </summary>
    public class UserCompanyMapDBO
    {
        public int PtwCompanyId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// A batch id with its course id and nothing more.
    /// </summary>
    public class VisitorLatestBatchDbo
    {
        public int BatchId { get; set; }
        public int CourseId { get; set; }
    }

    /// <summary>
    /// One schedule-to-site pair, matching a single entry of CourseScheduleDBO.SiteIds.
    /// </summary>
    public class CourseScheduleSiteDTO
    {
        public int CourseScheduleId { get; set; }
        public int SiteId { get; set; }
    }

    /// <summary>
    /// One schedule-to-faculty pair, matching a single entry of CourseScheduleDBO.FacultyUserIds.
    /// </summary>
    public class CourseScheduleFacultyDTO
    {
        public int CourseScheduleId { get; set; }
        public int FacultyId { get; set; }
    }

    /// <summary>
    /// One course-to-site pair.
    /// </summary>
    public class CourseSiteDto
    {
        public int CourseId { get; set; }
        public int SiteId { get; set; }
    }

    /// <summary>
    /// A role of a training need, joined onto the batches listed by department.
    /// </summary>
    public class TniRolesDTO
    {
        public int RoleId { get; set; }
        public string RoleName { get; set; }
    }

    /// <summary>
    /// One training need with its roles and how many of its people were assigned to and completed
    /// the course.
    /// </summary>
    public class TNIProgressResponseDTO
    {
        /// <summary>
        /// Uid is a string key rather than an int id. RoleNames is one string rather than a list,
        /// unlike the Roles list on BatchByDepartmentDTO.
        /// </summary>
        public string Uid { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Nullable while CreatedOn is not, so a record never modified can leave it null.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public string RoleNames { get; set; }
        public string CourseName { get; set; }
        /// <summary>
        /// AssignedCount and CompletedCount are stored separately. A rate such as 15 of 20 being
        /// 75% is not computed here.
        /// </summary>
        public int AssignedCount { get; set; }
        public int CompletedCount { get; set; }
    }

    /// <summary>
    /// Header of a batch's attendance export.
    /// </summary>
    public class BatchExportDetailsDTO
    {
        public string CourseName { get; set; }
        /// <summary>
        /// A nullable decimal, so a duration such as 1.5 hours fits, unlike the int hours in
        /// CourseMappingDto; it is null when no duration is given.
        /// </summary>
        public decimal? CourseDurationHrs { get; set; }
        public string TrainingRegisterName { get; set; }
        public DateTime? StartDate { get; set; }
        public string BatchStatus { get; set; }
        public string Sites { get; set; }
        public string Location { get; set; }
        public string ExternalTrainerName { get; set; }
        public string ExternalTrainerCompany { get; set; }
    }

    /// <summary>
    /// One participant line of the export. AttendanceMarkedOn and AttendanceMarkedBy are nullable
    /// here, unlike on BatchParticipantsDBO, so an unmarked row can leave them empty.
    /// </summary>
    public class BatchExportParticipantDTO
    {
        public string ParticipantName { get; set; }
        public string EmpCode { get; set; }
        public string Designation { get; set; }
        public string DepartmentName { get; set; }
        public string SectionName { get; set; }
        public AttendanceEnum? Attendance { get; set; }
        public bool IsAdditionalParticipant { get; set; }
        public DateTime? AttendanceMarkedOn { get; set; }
        public int? AttendanceMarkedBy { get; set; }
        public string PreMarks { get; set; }
        public string PostMarks { get; set; }
        public string Remarks { get; set; }
        public string CompanyName { get; set; }
        public string InchargeName { get; set; }
        public DateTime? InchargeSignedDate { get; set; }
    }

    /// <summary>
    /// One contractor worker line of the export, with company, role, attendance, marks and remarks.
    /// </summary>
    public class BatchExportContractorDTO
    {
        public string CompanyName { get; set; }
        public string WorkerName { get; set; }
        public string Role { get; set; }
        public string EmpCode { get; set; }
        public AttendanceEnum? Attendance { get; set; }
        public string PreMarks { get; set; }
        public string PostMarks { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// One faculty line of the export, with code, name, designation and department.
    /// </summary>
    public class BatchExportFacultyDTO
    {
        public string EmpCode { get; set; }
        public string FacultyUserName { get; set; }
        public string Designation { get; set; }
        public string DepartmentName { get; set; }
    }
}

/*
 * Request and result shapes for the course routes: TNI requests and filters, batch allocation,
 * move, freeze and date changes, quiz answers and results, quiz import rows and errors, and
 * summary and dashboard counts. CourseQuizImportResult alone has behaviour: it collects imported
 * questions by sheet and the errors found while reading them. The other classes are property bags.
 * TniFilters and BatchOwnedFilter implement IDateFilter and so share the FromDate/ToDate pair.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // The request and result shapes of the Courses routes (CoursesController, CoursesBLL, CourseQuizExcelHelper).

    /// <summary>A course of a training need identification, as the create/update request names it.</summary>
    public class TniCourseDetailDTO
    {
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        /// <summary>1 when the course gets a batch.</summary>
        public int IsEnabled { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// StartDate is not nullable, so a TNI always has a start, while EndDate may be null. RoleIds
    /// and CourseDetails start null.
    /// </summary>
    public class TniRequestDTO
    {
        public string TniName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public List<int> RoleIds { get; set; }
        public List<TniCourseDetailDTO> CourseDetails { get; set; }
    }

    /// <summary>
    /// Paging, search and sorting for TNI lists, plus the IDateFilter date range.
    /// </summary>
    public class TniFilters : IDateFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class AllocateBatchesToTniDto
    {
        public int TrainingNeedIdentificationId { get; set; }
    }

    /// <summary>
    /// The TNI id is a plain int and always present, while CourseIds and BatchIds are optional
    /// lists that start null.
    /// </summary>
    public class AllocateAttendeesFilterParams
    {
        public int TrainingNeedIdentificationId { get; set; }
        public List<int> CourseIds { get; set; }
        public List<int> BatchIds { get; set; }
    }

    /// <summary>
    /// Moves users one way, from FromBatchId to ToBatchId, by user id. SwapParticipantsRequestDTO
    /// is the two-way form and uses participant ids.
    /// </summary>
    public class MoveBatchAttendeesDto
    {
        public int FromBatchId { get; set; }
        public int ToBatchId { get; set; }
        public List<int> UserIds { get; set; }
    }

    public class SyncAbsenteesBatchRequestDTO
    {
        public int TniId { get; set; }
        public int CourseId { get; set; }
    }

    /// <summary>
    /// The single IsFrozen value applies to every id in BatchIds.
    /// </summary>
    public class UpdateBatchFreezeStatusRequestDTO
    {
        public List<int> BatchIds { get; set; }
        public bool IsFrozen { get; set; }
    }

    public class UpdateBatchDateRequestDTO
    {
        /// <summary>
        /// Carries only the new date; the batch it applies to is not part of this body.
        /// </summary>
        public DateTime NewStartDate { get; set; }
    }

    public class QuizAnswersDTO
    {
        public int QuestionId { get; set; }
        /// <summary>
        /// A list, so one question can be answered with several options.
        /// </summary>
        public List<int> OptionIds { get; set; }
    }

    public class QuizAnswersRequest
    {
        public CourseQuizType QuizType { get; set; }
        public List<QuizAnswersDTO> QuizAnswers { get; set; }
    }

    /// <summary>
    /// Percentage is a decimal, so it can hold a fractional value that the int marks cannot.
    /// </summary>
    public class QuizSubmissionResultDTO
    {
        public int QuizId { get; set; }
        public int ParticipantId { get; set; }
        public int TotalMarks { get; set; }
        public int MaxMarks { get; set; }
        public decimal Percentage { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// Separate released and can-release flags for each quiz type, plus whether the batch has
    /// started. All are false by default.
    /// </summary>
    public class CourseQuizReleaseStatusDTO
    {
        public int CourseId { get; set; }
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public DateTime BatchStartsOn { get; set; }
        public bool HasBatchStarted { get; set; }
        public bool IsPreTrainingQuizReleased { get; set; }
        public bool IsPostTrainingQuizReleased { get; set; }
        public bool CanReleasePreTrainingQuiz { get; set; }
        public bool CanReleasePostTrainingQuiz { get; set; }
    }

    /// <summary>A question read from a row of a quiz import sheet.</summary>
    public class CourseQuizQuestionImportRow
    {
        public string SheetName { get; set; }
        public int RowNumber { get; set; }
        public CourseQuizQuestionDBO Question { get; set; }
    }

    /// <summary>A mistake found in a quiz import file: where (sheet, row, column) and what.</summary>
    public class CourseQuizImportError
    {
        public string SheetName { get; set; }
        public int RowNumber { get; set; }
        public string Column { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The questions of a quiz import file, by sheet, and the mistakes found in it.</summary>
    public class CourseQuizImportResult
    {
        /// <summary>
        /// Get-only and created with the object, so these lists are never null; callers add to them
        /// but cannot replace them.
        /// </summary>
        public List<CourseQuizQuestionImportRow> PreTrainingRows { get; } = new List<CourseQuizQuestionImportRow>();
        public List<CourseQuizQuestionImportRow> PostTrainingRows { get; } = new List<CourseQuizQuestionImportRow>();
        public List<CourseQuizImportError> Errors { get; } = new List<CourseQuizImportError>();

        /// <summary>
        /// Yields every pre-training row, then every post-training row. It reads the lists only
        /// when enumerated, so rows added before enumeration starts are included, while adding to a
        /// list during enumeration makes the List enumerator throw.
        /// </summary>
        public IEnumerable<CourseQuizQuestionImportRow> AllRows
        {
            get
            {
                foreach (var row in PreTrainingRows) yield return row;
                foreach (var row in PostTrainingRows) yield return row;
            }
        }

        /// <summary>
        /// True once any error is recorded. Rows and errors are kept in separate lists, so one
        /// result can hold both.
        /// </summary>
        public bool HasErrors => Errors.Count > 0;
        /// <summary>
        /// Counts rows from both sheets: 10 pre-training and 8 post-training rows give 18.
        /// </summary>
        public int TotalQuestions => PreTrainingRows.Count + PostTrainingRows.Count;

        /// <summary>
        /// Builds the error from its four parts. Nothing checks for duplicates, so a mistake
        /// reported twice is listed twice.
        /// </summary>
        public void AddError(string sheetName, int rowNumber, string column, string message)
        {
            Errors.Add(new CourseQuizImportError { SheetName = sheetName, RowNumber = rowNumber, Column = column, Message = message });
        }
    }

    /// <summary>
    /// Counts of questions added, updated and removed by one import, and how many pre- and
    /// post-training questions there are.
    /// </summary>
    public class CourseQuizImportSummary
    {
        public int QuestionsAdded { get; set; }
        public int QuestionsUpdated { get; set; }
        public int QuestionsRemoved { get; set; }
        public int PreTrainingQuestions { get; set; }
        public int PostTrainingQuestions { get; set; }
    }

    /// <summary>
    /// Holds both a single UserId and a UserIds list. AsParticipant and AsFaculty are nullable, so
    /// each can be true, false or unset.
    /// </summary>
    public class BatchOwnedFilter : IDateFilter
    {
        public int? OrganisationId { get; set; }
        public int? UserId { get; set; }
        public List<int> UserIds { get; set; }
        public bool? AsParticipant { get; set; }
        public bool? AsFaculty { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    public class UpdateBatchParticipantRecognizedPhotosDTO
    {
        public List<BatchParticipantRecognizedPhotosDBO> BatchParticipantRecognizedPhotos { get; set; }
    }

    /// <summary>
    /// Links a participant quiz to one question; UserQuestionResponseAnswerDTO then attaches chosen
    /// options by ResponseId.
    /// </summary>
    public class UserQuestionResponseDTO
    {
        public int ParticipantQuizId { get; set; }
        public int QuestionId { get; set; }
    }

    public class UserQuestionResponseAnswerDTO
    {
        public int ResponseId { get; set; }
        public int OptionId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
    }

    /// <summary>
    /// QuizType is a string here, while QuizAnswersRequest uses the CourseQuizType enum.
    /// </summary>
    public class ParticipantUserQuizDTO
    {
        public int QuizId { get; set; }
        public int BatchId { get; set; }
        public int CourseId { get; set; }
        public int ParticipantId { get; set; }
        public int TotalMarks { get; set; }
        public decimal TotalMarksInPercentage { get; set; }
        public string Result { get; set; }
        public string QuizType { get; set; }
    }

    /// <summary>The training register's summary counts of completed batches, with their display labels.</summary>
    public class BatchSummaryResponseDTO
    {
        public int TotalTrainingManHours { get; set; }
        public int TotalTrainingCompletedCount { get; set; }
        public string TotalParticipantsTrained { get; set; }
        public int UserEmployeeParticipantsCount { get; set; }
        public int UserContractorParticipantsCount { get; set; }
        public int ContractorParticipantsCount { get; set; }
        /// <summary>
        /// Maps a key to its display text. It starts null.
        /// </summary>
        public Dictionary<string, string> Labels { get; set; }
    }

    public class GetBatchesByDepartmentResponseDTO
    {
        /// <summary>
        /// Stored separately from the CourseBatches list, so the two are not kept in step by this
        /// class.
        /// </summary>
        public int TotalNumberOfRecords { get; set; }
        public List<BatchByDepartmentDTO> CourseBatches { get; set; }
    }

    /// <summary>A site's course dashboard counts.</summary>
    public class MultiSiteCourseDashboardCountsDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public CourseDashboardCountsDTO Counts { get; set; }
    }

    /// <summary>
    /// The two counts for the training dashboard; MultiSiteTrainingDashboardCountsDto wraps one per
    /// site.
    /// </summary>
    public class TrainingDashboardCountsDto
    {
        public int PeopleTrained { get; set; }
        public int ManHoursTrained { get; set; }
    }

    /// <summary>A site's training dashboard counts.</summary>
    public class MultiSiteTrainingDashboardCountsDto
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public TrainingDashboardCountsDto Counts { get; set; }
    }

    /// <summary>The roles counted as on the organisation's roll and off it (the training report's page flag).</summary>
    public class RollConfigurationDto
    {
        /// <summary>
        /// Two separate role lists; nothing here stops a role from appearing in both.
        /// </summary>
        public List<int> OnRoll { get; set; }
        public List<int> OffRoll { get; set; }
    }
}

/*
 * Shapes for course batches and their quizzes: batch files, attendance attachments, contractor
 * participants, course details, and quiz questions with their answer options. A question holds its
 * options in QuestionOptions, and each option points back to it through QuestionId. Both carry a
 * DisplayOrder. Participants keep their marks and results as text.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class BatchAttachmentDBO
    {
        public int BatchId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string FilePath { get; set; }
        public string AttachmentType { get; set; }
        public int Id { get; set; }
    }

    public class BatchAttendanceAttachmentDBO
    {
        public string AttachmentTypeName { get; set; }
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// EntityId is read together with EntityType, so the same id refers to different things
        /// depending on the type.
        /// </summary>
        public int EntityId { get; set; }
        public EntityType EntityType { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
    }

    public class BatchContractorParticipantsDBO
    {
        public int BatchId { get; set; }
        public string CompanyName { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public RecordStatus Status { get; set; }
        public string WorkerName { get; set; }
        /// <summary>
        /// Id and ContractorId are nullable, so a participant row can be carried without either.
        /// Marks, PreMarks, PostMarks and Attendance are strings, not numbers.
        /// </summary>
        public int? Id { get; set; }
        public int? ContractorId { get; set; }
        public string EmpCode { get; set; }
        public string Role { get; set; }
        public string BatchStatus { get; set; }
        public string Marks { get; set; }
        public string PreMarks { get; set; }
        public string PostMarks { get; set; }
        public string Remarks { get; set; }
        public string Result { get; set; }
        public string Attendance { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class BatchCourseDTO
    {
        public string CourseName { get; set; }
        public string CourseShortCode { get; set; }
        public int CourseWeeks { get; set; }
        /// <summary>
        /// A course's length is given as separate week, day and hour counts. IsOnlineTraining is
        /// nullable, so it can be unset as well as true or false.
        /// </summary>
        public int CourseDays { get; set; }
        public int CourseHrs { get; set; }
        public bool? IsOnlineTraining { get; set; }
    }

    public class CourseQuizQuestionDBO
    {
        public int DisplayOrder { get; set; }
        public int? Id { get; set; }
        /// <summary>
        /// IsMandatory is an int while MultiSelect is a bool. NoOfOptions is a separate count from
        /// the QuestionOptions list.
        /// </summary>
        public int IsMandatory { get; set; }
        public bool MultiSelect { get; set; }
        public int NoOfOptions { get; set; }
        public string Question { get; set; }
        public List<CourseQuizOptionDBO> QuestionOptions { get; set; }
        public string QuestionType { get; set; }
        public CourseQuizType QuizType { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// RemoveReferenceImage is a flag carried in the same object as ReferenceImage and
        /// ReferenceImageKey, the image value and its key.
        /// </summary>
        public bool RemoveReferenceImage { get; set; }
        public string ReferenceImage { get; set; }
        public string ReferenceImageKey { get; set; }
        public int CourseId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>
    /// One answer option of a course quiz question.
    /// </summary>
    public class CourseQuizOptionDBO
    {
        public int? Id { get; set; }
        public int QuestionId { get; set; }
        public string Label { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// ExpectedAnswer marks this option as one the question expects. MultiSelect on the
        /// question lets more than one option be chosen.
        /// </summary>
        public bool ExpectedAnswer { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}

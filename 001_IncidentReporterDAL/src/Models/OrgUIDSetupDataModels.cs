using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class BatchAttachmentDBO
    {
        public int BatchId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class BatchAttendanceAttachmentDBO
    {
        public string AttachmentTypeName { get; set; }
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        public int EntityId { get; set; }
        public int EntityType { get; set; }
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
    }

    public class BatchCourseDTO
    {
        public string CourseName { get; set; }
        public string CourseShortCode { get; set; }
        public int CourseWeeks { get; set; }
        public int CourseDays { get; set; }
        public int CourseHrs { get; set; }
        public bool? IsOnlineTraining { get; set; }
    }

    public class CourseQuizQuestionDBO
    {
        public int DisplayOrder { get; set; }
        public int Id { get; set; }
        public bool IsMandatory { get; set; }
        public string MultiSelect { get; set; }
        public string NoOfOptions { get; set; }
        public string Question { get; set; }
        public string QuestionOptions { get; set; }
        public int QuestionType { get; set; }
        public int QuizType { get; set; }
        public int Status { get; set; }
    }
}

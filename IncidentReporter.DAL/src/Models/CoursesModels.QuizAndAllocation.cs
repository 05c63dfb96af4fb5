using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>A participant's submitted quiz (participant_user_quizzes) as the quiz answers route lists it.</summary>
    public class ParticipantUserQuizDBO
    {
        public int Id { get; set; }
        public int? BatchId { get; set; }
        public int? CourseId { get; set; }
        public int ParticipantId { get; set; }
        public CourseQuizType QuizType { get; set; }
        public int TotalMarks { get; set; }
        public decimal TotalMarksInPercentage { get; set; }
    }

    /// <summary>What a participant's training certificate shows.</summary>
    public class TrainingCertificateDTO
    {
        public int BatchId { get; set; }
        public int UserId { get; set; }
        public string ParticipantName { get; set; }
        public string EmpCode { get; set; }
        public string CourseName { get; set; }
        public int CourseHrs { get; set; }
        public string BatchName { get; set; }
        public string OrganisationName { get; set; }
        public string Location { get; set; }
        public string ExternalTrainerName { get; set; }
        public string BatchFacultyName { get; set; }
        public string Result { get; set; }
        public DateTime CompletionDate { get; set; }
    }

    /// <summary>The fields checked before participants move between two batches.</summary>
    public class BatchValidationDetailsDTO
    {
        public int BatchId { get; set; }
        public int CourseId { get; set; }
        public int? TrainingNeedIdentificationId { get; set; }
        public string BatchStatus { get; set; }
    }

    /// <summary>A batch of a TNI with the attendees allocated to it.</summary>
    public class AllocatedBatchAttendeesDTO
    {
        public int BatchId { get; set; }
        public string BatchName { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public DateTime StartDate { get; set; }
        public int? TrainingNeedIdentificationId { get; set; }
        public List<AllocatedParticipantDto> Participants { get; set; } = new List<AllocatedParticipantDto>();
    }

    /// <summary>What a batch's detail adds to a participant: the user's type, departments and who confirmed their schedule.</summary>
    public partial class BatchParticipantsDBO
    {
        public UserType? UserType { get; set; }
        public List<BatchParticipantDepartmentDTO> Departments { get; set; }
        public int? ScheduleConfirmedBy { get; set; }
        public string DisplayName { get; set; }
    }

    public class BatchParticipantDepartmentDTO
    {
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
    }

    /// <summary>A role-based user's roles and company, as a TNI's system batch nominates them.</summary>
    public partial class UserInfo
    {
        public List<int> UserRoles { get; set; }
        public string CompanyName { get; set; }
    }
}

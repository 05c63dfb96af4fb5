using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>A TNI as CoursesBLL answers it: its courses and roles, and where its attendee allocation stands.</summary>
    public partial class TrainingNeedIdentificationResponseDTO
    {
        public List<TniCourseDetailDTO> Courses { get; set; }
        public List<TniRolesDTO> Roles { get; set; }
        public AttendeeAllocationStatus AttendeeAllocationStatus { get; set; }
    }
}

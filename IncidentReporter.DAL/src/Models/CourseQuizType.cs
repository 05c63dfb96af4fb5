/*
 * Tells a pre-training quiz (1) from a post-training quiz (2).
 */
namespace IncidentReporter.DAL.Models
{
    public enum CourseQuizType
    {
        PreTraining = 1,
        PostTraining = 2
    }
}

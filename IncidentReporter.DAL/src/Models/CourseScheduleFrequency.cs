/*
 * Repeat periods rise in length from Daily (1) to Yearly (7).
 */
namespace IncidentReporter.DAL.Models
{
    public enum CourseScheduleFrequency
    {
        Daily = 1,
        Weekly = 2,
        Fortnightly = 3,
        Monthly = 4,
        Quarterly = 5,
        HalfYearly = 6,
        Yearly = 7
    }
}

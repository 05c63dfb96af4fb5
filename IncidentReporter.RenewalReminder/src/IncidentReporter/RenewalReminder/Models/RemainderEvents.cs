/*
 * Declares an enum of event names with no explicit values, so each member's number is its
 * position: CRON_EXECUTE is 0 and ADMIN_SETUP is 21.
 */
namespace IncidentReporter.RenewalReminder.Models
{
    /// <summary>
    /// Adding a member anywhere but the end changes the number of every member after it.
    /// </summary>
    public enum RemainderEvents
    {
        CRON_EXECUTE,
        SIMPLE_EXECUTE,
        HOURLY_EXECUTE,
        MONTHLY_EXECUTE,
        MIDNIGHT_EXECUTE,
        MINUTE_EXECUTE,
        CRON_EXECUTE_FOR_PTW_CLOSURE,
        EMPLOYEE_KPI,
        PLANT_KPI,
        WEEKLY_SUMMARY,
        WEEKLY_REPORTS_REMINDERS,
        TASK_ESCALATIONS,
        MONTHLY_SUMMARY,
        HALF_HOURLY_EXECUTE,
        HEALTH_RECORDS_CRON,
        DAILY_REPORTS_REMINDERS,
        BATCH_ATTENDANCE_CRON,
        PRESENTATION_CRON,
        BATCH_REMINDER_CRON,
        WORK_PERMIT_V2_LIFECYCLE_AUTO_CLOSE,
        NOTIFICATION_QUEUE_PROCESSOR,
        ADMIN_SETUP
    }
}

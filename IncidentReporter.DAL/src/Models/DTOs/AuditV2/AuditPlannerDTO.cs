/*
 * Groups string constants for the audit planner: allocation rule names, calendar day statuses and
 * eligible user statuses. Day statuses are lowercase while the other constants are PascalCase, so
 * the two styles differ in case as well as meaning.
 */
namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
    public static class AllocationRuleNames
    {
        public const string InsufficientSkill = "InsufficientSkill";
        public const string Holiday = "Holiday";
        public const string AlreadyBooked = "AlreadyBooked";
        public const string NotInOrganisation = "NotInOrganisation";
    }

    public static class CalendarDayStatus
    {
        public const string Free = "free";
        public const string Holiday = "holiday";
        public const string Audit = "audit";
    }

    public static class EligibleUserStatus
    {
        public const string Eligible = "Eligible";
        /// <summary>
        /// Same text as AllocationRuleNames.InsufficientSkill.
        /// </summary>
        public const string InsufficientSkill = "InsufficientSkill";
        public const string Unavailable = "Unavailable";
    }
}

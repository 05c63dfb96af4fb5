namespace IncidentReporter.DAL.Models
{
    public static partial class ConstantsDBO
    {
        /// <summary>
        /// Check names (compared trimmed, without regard to case) under which a Work Permit V2 form
        /// carries the permit's start and end (a date, date-time or time check) and the hours by
        /// which an extension moves the end.
        /// </summary>
        public static readonly string[] WorkPermitV2StartDateCheckNames =
        {
            "Start Date", "Start Time", "Start Date and Time", "Permit Start Date", "Permit Start Time",
            "Work Start Date", "Work Start Time", "From Date", "From Time", "Valid From"
        };

        public static readonly string[] WorkPermitV2EndDateCheckNames =
        {
            "End Date", "End Time", "End Date and Time", "Permit End Date", "Permit End Time",
            "Work End Date", "Work End Time", "To Date", "To Time", "Valid Till", "Valid Until"
        };

        public static readonly string[] WorkPermitV2ExtensionDurationCheckNames =
        {
            "Work Permit Extended by the hours", "Extended by the hours", "Extension Hours", "Extension Duration"
        };
    }
}

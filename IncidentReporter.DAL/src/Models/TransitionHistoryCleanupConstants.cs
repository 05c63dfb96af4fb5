/*
 * Holds the string codes for a transition history cleanup: its result status, and the reasons it
 * can be skipped, namely an invalid name or a table or column not found.
 */
namespace IncidentReporter.DAL.Models
{
    public static class TransitionHistoryCleanupSkipReason
    {
        public const string InvalidName = "InvalidName";
        public const string TableNotFound = "TableNotFound";
        public const string ColumnNotFound = "ColumnNotFound";
    }

    public static class TransitionHistoryCleanupStatus
    {
        public const string Success = "Success";
        public const string Skipped = "Skipped";
        public const string Failed = "Failed";
    }
}

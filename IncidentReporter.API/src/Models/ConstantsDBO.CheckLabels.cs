namespace IncidentReporter.DAL.Models
{
    public static partial class ConstantsDBO
    {
        /// <summary>
        /// Check names (compared trimmed, without regard to case) under which a safety alert's form carries the values
        /// its notifications name: the department, the section, the assignees of each kind.
        /// </summary>
        public static readonly string[] DepartmentCheckLabels = { "Department", "Department Name" };

        public static readonly string[] SectionCheckLabels = { "Section", "Section Name" };

        public static readonly string[] AssignedToUserCheckLabels = { "Assigned To", "Assign To", "Assignee" };

        public static readonly string[] AssignedToSectionInchargeCheckLabels = { "Section Incharge", "Section In-charge", "Assigned To Section Incharge" };

        public static readonly string[] AssignedToDsoCheckLabels = { "DSO", "Assigned To DSO" };

        public static readonly string[] AssignedToAsoCheckLabels = { "ASO", "Assigned To ASO" };

        /// <summary>List-page check keys under which a record's expected or overdue days are kept.</summary>
        public static readonly string[] ExpectedOverdueDaysKeys = { "Overdue (days)", "Overdue Days", "Overdue", "Expected Overdue Days" };
    }
}

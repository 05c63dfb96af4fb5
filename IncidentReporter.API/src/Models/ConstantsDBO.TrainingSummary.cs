/*
 * Gives readable labels for the training register's summary counts, keyed by the names of the
 * response fields.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public static partial class ConstantsDBO
    {
        /// <summary>Display labels of the training register's summary counts (BatchSummaryResponseDTO), by field name.</summary>
        public static class TrainingSummaryConstants
        {
            /// <summary>
            /// Keys must match the field names exactly, because the default comparer is
            /// case-sensitive. A field without an entry has no label, and indexing it throws
            /// KeyNotFoundException.
            /// </summary>
            public static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
            {
                { "TotalTrainingManHours", "Total training man-hours" },
                { "TotalTrainingCompletedCount", "Trainings completed" },
                { "TotalParticipantsTrained", "Participants trained" },
                { "UserEmployeeParticipantsCount", "Employees trained" },
                { "UserContractorParticipantsCount", "Contractor users trained" },
                { "ContractorParticipantsCount", "Contract workers trained" }
            };
        }
    }
}

using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// What one task bulk import shares across its rows (TaskBLL's bulk import steps): the organisation,
    /// the Open/Assigned status ids, the task UID format and the UIDs already taken, the organisation's time
    /// zone, the sites the importing user may use, and the look-ups cached for the length of the import.
    /// </summary>
    public class BulkImportContext
    {
        public OrganisationDBO Organisation { get; set; }
        public int OpenStatusId { get; set; }
        public int AssignedStatusId { get; set; }
        public InspectionUIDFormatOptions UidFormatOptions { get; set; }
        public string UidSeparator { get; set; }
        public List<string> ExistingTaskUids { get; set; } = new List<string>();
        public string TimeZone { get; set; }
        public List<int> AccessibleSiteIds { get; set; }
        public IncidentsRepo IncidentsRepo { get; set; }
        public List<UserDBO> PreloadedAssigneeUsers { get; set; } = new List<UserDBO>();
        public Dictionary<string, LocationDBO> SiteCache { get; } = new Dictionary<string, LocationDBO>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, TaskCategoryDBO> CategoryCache { get; } = new Dictionary<string, TaskCategoryDBO>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, List<TaskCategoryChecklistDTO>> ChecklistsByCategoryId { get; } = new Dictionary<int, List<TaskCategoryChecklistDTO>>();
        public Dictionary<int, List<ChecklistOptionDTO>> OptionsByChecklistId { get; } = new Dictionary<int, List<ChecklistOptionDTO>>();

        /// <summary>
        /// The next free UID under the prefix the format gives for these short codes: the highest five-digit
        /// serial already taken under that prefix plus one. The UID is added to ExistingTaskUids, so the next
        /// row of the same import gets the serial after it.
        /// </summary>
        public string GenerateNextTaskUid(TaskShortCodesDTO shortCodes, Func<TaskShortCodesDTO, InspectionUIDFormatOptions, string> buildPrefix)
        {
            string prefix = buildPrefix(shortCodes, UidFormatOptions);
            string head = string.IsNullOrEmpty(prefix) ? string.Empty : prefix + UidSeparator;

            int lastSerial = 0;
            foreach (string uid in ExistingTaskUids.Where(u => u != null && u.StartsWith(head, StringComparison.OrdinalIgnoreCase)))
            {
                int serial;
                if (int.TryParse(uid.Substring(head.Length), NumberStyles.None, CultureInfo.InvariantCulture, out serial) && serial > lastSerial)
                    lastSerial = serial;
            }

            string next = head + (lastSerial + 1).ToString("D5", CultureInfo.InvariantCulture);
            ExistingTaskUids.Add(next);
            return next;
        }
    }

    /// <summary>A bulk import row that passed validation, with its names resolved to ids.</summary>
    public class TaskBulkImportValidatedRowDTO
    {
        public int RowNumber { get; set; }
        public int SiteId { get; set; }
        public string SiteShortCode { get; set; }
        public int TaskCategoryId { get; set; }
        public string CategoryShortCode { get; set; }
        public string TaskDescription { get; set; }
        public DateTime? DueDate { get; set; }
        public byte Priority { get; set; }
        public int TaskStatusId { get; set; }
        public List<int> AssigneeIds { get; set; } = new List<int>();
        public List<TaskBulkImportChecklistAnswerDTO> ChecklistAnswers { get; set; } = new List<TaskBulkImportChecklistAnswerDTO>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}

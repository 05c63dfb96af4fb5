/*
 * Turns an uploaded Excel workbook into tasks. It reads the rows, checks each one against the
 * organisation's sites, categories, priorities, dates and assignees, and inserts the valid rows in
 * one database transaction. ParseTaskBulkImportRows produces raw row DTOs.
 * BuildBulkImportContextAsync gathers per-import data into a BulkImportContext: status ids, UID
 * format, existing UIDs, time zone and accessible sites. ValidateBulkImportRow and the checklist
 * lookups read that context and fill its caches as rows are processed, so repeated names hit the
 * repository once. CreateBulkImportTasksAsync generates UIDs through BuildTaskUidPrefix, writes
 * tasks, assignees and checklist answers under one transaction, then writes audit comments and
 * sends notifications after commit, where failures are only logged.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {




        /// <summary>
        /// The upload is copied into a MemoryStream and rewound to position 0 before the workbook
        /// is built from it. Every header match below is case-insensitive and works on trimmed
        /// text. Any failure other than InvalidDataException surfaces as an InvalidDataException
        /// naming the module, so callers only handle one exception type.
        /// </summary>
        private List<TaskBulkImportRowDTO> ParseTaskBulkImportRows(Stream stream, string taskModuleCustomName)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    var workbook = new XSSFWorkbook(memoryStream);
                    var taskCategoryHeader = string.Format("{0} Category", taskModuleCustomName);
                    var taskDescriptionHeader = string.Format("{0} Description", taskModuleCustomName);
                    // Sheet choice falls through four steps: a sheet named "Tasks", then one named
                    // after the module, then the first sheet whose header row looks like a task
                    // sheet, and finally the first sheet of the workbook.
                    var sheet = workbook.GetSheet("Tasks") ?? workbook.GetSheet(taskModuleCustomName);
                    if (sheet == null)
                    {
                        for (var sheetIndex = 0; sheetIndex < workbook.NumberOfSheets; sheetIndex++)
                        {
                            var worksheet = workbook.GetSheetAt(sheetIndex);
                            var candidateHeaderRow = worksheet != null ? worksheet.GetRow(0) : null;
                            if (candidateHeaderRow == null)
                            {
                                continue;
                            }

                            var availableHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // NPOI's LastCellNum is one past the last cell index, and -1 for an
                            // empty row, so the loop covers every cell and skips empty rows.
                            for (var columnIndex = 0; columnIndex < candidateHeaderRow.LastCellNum; columnIndex++)
                            {
                                var candidateHeader = GetCellText(candidateHeaderRow.GetCell(columnIndex));
                                if (!string.IsNullOrWhiteSpace(candidateHeader))
                                {
                                    availableHeaders.Add(candidateHeader.Trim());
                                }
                            }

                            // A sheet qualifies if it has "Site" plus a category and a description
                            // header, in either naming. For a module called "Job", "Job Category"
                            // and the legacy "Task Category" both count.
                            var hasTaskCategoryHeader = availableHeaders.Contains(taskCategoryHeader) || availableHeaders.Contains("Task Category");
                            var hasTaskDescriptionHeader = availableHeaders.Contains(taskDescriptionHeader) || availableHeaders.Contains("Task Description");
                            if (availableHeaders.Contains("Site") && hasTaskCategoryHeader && hasTaskDescriptionHeader)
                            {
                                sheet = worksheet;
                                break;
                            }
                        }
                    }

                    // This last fallback can pick a sheet with the wrong layout. The
                    // required-column check below then rejects it with a specific missing-column
                    // message.
                    if (sheet == null && workbook.NumberOfSheets > 0)
                    {
                        sheet = workbook.GetSheetAt(0);
                    }
                    if (sheet == null)
                    {
                        throw new InvalidDataException("Tasks sheet is required.");
                    }

                    var headerRow = sheet.GetRow(0);
                    if (headerRow == null)
                    {
                        throw new InvalidDataException("Header row is required in the Tasks sheet.");
                    }

                    // When a header text appears twice, the first column keeps it and later
                    // duplicates are ignored, so they become neither data nor checklist columns.
                    var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (var columnIndex = 0; columnIndex < headerRow.LastCellNum; columnIndex++)
                    {
                        var header = GetCellText(headerRow.GetCell(columnIndex));
                        if (!string.IsNullOrWhiteSpace(header) && !headers.ContainsKey(header.Trim()))
                        {
                            headers.Add(header.Trim(), columnIndex);
                        }
                    }

                    var genericTaskCategoryHeader = string.Format("{0} Category", taskModuleCustomName);
                    var genericTaskDescriptionHeader = string.Format("{0} Description", taskModuleCustomName);
                    foreach (var requiredHeader in GetTaskBulkImportHeaders(taskModuleCustomName))
                    {
                        // A required custom-named category or description column also counts as
                        // present when its legacy "Task Category" or "Task Description" header
                        // exists. For module "Job", a sheet with only "Task Category" passes the
                        // "Job Category" requirement.
                        var isLegacyTaskColumn = (string.Equals(requiredHeader, genericTaskCategoryHeader, StringComparison.OrdinalIgnoreCase) && headers.ContainsKey("Task Category")) || (string.Equals(requiredHeader, genericTaskDescriptionHeader, StringComparison.OrdinalIgnoreCase) && headers.ContainsKey("Task Description"));
                        if (!headers.ContainsKey(requiredHeader) && !isLegacyTaskColumn)
                        {
                            throw new InvalidDataException(string.Format("Missing required column: {0}.", requiredHeader));
                        }
                    }

                    // The custom-named column wins when both namings exist. If neither is present,
                    // the dictionary lookup throws KeyNotFoundException, which the outer catch
                    // turns into an InvalidDataException.
                    var taskCategoryColumn = headers.ContainsKey(genericTaskCategoryHeader) ? headers[genericTaskCategoryHeader] : headers["Task Category"];
                    var taskDescriptionColumn = headers.ContainsKey(genericTaskDescriptionHeader) ? headers[genericTaskDescriptionHeader] : headers["Task Description"];
                    // Every header that is neither a required import column nor a legacy task
                    // header is treated as a checklist question. Its column index is kept under
                    // the header text.
                    var reservedHeaders = new HashSet<string>(GetTaskBulkImportHeaders(taskModuleCustomName), StringComparer.OrdinalIgnoreCase)
                    {
                        "Task Category",
                        "Task Description"
                    };
                    var checklistColumns = headers
                        .Where(header => !reservedHeaders.Contains(header.Key))
                        .ToDictionary(header => header.Key, header => header.Value, StringComparer.OrdinalIgnoreCase);

                    var rows = new List<TaskBulkImportRowDTO>();
                    // Row 0 is the header. LastRowNum is the zero-based index of the last row, so
                    // the bound is inclusive. RowNumber is the 1-based Excel row shown to users,
                    // so index 1 is reported as row 2.
                    for (var rowIndex = 1; rowIndex <= sheet.LastRowNum; rowIndex++)
                    {
                        var sheetRow = sheet.GetRow(rowIndex);
                        if (sheetRow == null)
                        {
                            continue;
                        }

                        // "Due Date", "Site", "Priority" and "Assigned To" are read by direct key
                        // lookup. A sheet without one of them fails the whole parse through the
                        // outer catch.
                        var dueDateCell = sheetRow.GetCell(headers["Due Date"]);
                        var dueDateValue = GetCellText(dueDateCell);
                        // Logs the cell type as well as the text, because a due date can arrive as
                        // a numeric cell or as a string, and validation treats these differently.
                        _logger.Debug(
                            $"[BulkImport] Row {rowIndex + 1} DueDate cell: col={headers["Due Date"]}, " +
                            $"type={(dueDateCell == null ? "null" : dueDateCell.CellType.ToString())}, " +
                            $"raw='{(string.IsNullOrEmpty(dueDateValue) ? "<empty>" : dueDateValue)}'");

                        var row = new TaskBulkImportRowDTO
                        {
                            RowNumber = rowIndex + 1,
                            Site = GetCellText(sheetRow.GetCell(headers["Site"])),
                            TaskCategory = GetCellText(sheetRow.GetCell(taskCategoryColumn)),
                            TaskDescription = GetCellText(sheetRow.GetCell(taskDescriptionColumn)),
                            DueDate = dueDateValue,
                            Priority = GetCellText(sheetRow.GetCell(headers["Priority"])),
                            AssignedTo = GetCellText(sheetRow.GetCell(headers["Assigned To"])),
                            ChecklistValues = ReadImportChecklistValues(sheetRow, checklistColumns)
                        };

                        // Rows that IsBlankImportRow judges blank are dropped silently rather than
                        // reported as validation errors.
                        if (!IsBlankImportRow(row))
                        {
                            rows.Add(row);
                        }
                    }

                    return rows;
                }
            }
            catch (InvalidDataException)
            {
                // Rethrown unchanged so the specific sheet, header and column messages above reach
                // the caller without being wrapped.
                throw;
            }
            catch (Exception ex)
            {
                // Covers unreadable files and missing column keys. The original exception is kept
                // as the inner exception.
                throw new InvalidDataException(string.Format("Invalid {0} bulk import workbook.", taskModuleCustomName), ex);
            }
        }

        /// <summary>
        /// Status ids fall back to 0 when "Open" or "Assigned" is not configured. This does not
        /// fail the import here; each row that needs the missing status reports "Task status was
        /// not found" during validation. The UID format lookup can throw InvalidOperationException,
        /// which does abort context creation.
        /// </summary>
        private async Task<BulkImportContext> BuildBulkImportContextAsync(int orgId, OrganisationDBO organisation, List<int> accessibleSiteIds)
        {
            var openStatus = _repo.GetTaskStatusByName(orgId, "Open");
            var assignedStatus = _repo.GetTaskStatusByName(orgId, "Assigned");
            var uidFormatOptions = await GetTaskUidFormatOptionsAsync(orgId);
            var organisationRepo = new OrganisationRepo(_conn);

            // ExistingTaskUids is loaded once per import and kept in the context, where
            // GenerateNextTaskUid uses it for the whole batch.
            return new BulkImportContext
            {
                Organisation = organisation,
                OpenStatusId = openStatus?.Id ?? 0,
                AssignedStatusId = assignedStatus?.Id ?? 0,
                UidFormatOptions = uidFormatOptions,
                UidSeparator = uidFormatOptions.Separator ?? "/",
                ExistingTaskUids = await _repo.GetExistingTaskUids(orgId),
                TimeZone = organisationRepo.GetTimeZoneByOrgId(orgId),
                AccessibleSiteIds = accessibleSiteIds,
                IncidentsRepo = new IncidentsRepo(_conn)
            };
        }

        /// <summary>
        /// The organisation's PageFlags JSON is a list of dictionaries, and the first entry that
        /// has a "TaskUIDFormatOptions" key supplies the format. A missing entry, a value that is
        /// not a JSON object, or a format with no attributes throws InvalidOperationException.
        /// </summary>
        private async Task<InspectionUIDFormatOptions> GetTaskUidFormatOptionsAsync(int orgId)
        {
            var repo = new OrganisationRepo(_conn);
            OrganisationPreferences prefsDbo = await repo.GetOrganisationPreferences(orgId);

            var preferences = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefsDbo.PageFlags);
            var taskPreferences = preferences.FirstOrDefault(p => p.ContainsKey("TaskUIDFormatOptions"));

            if (taskPreferences == null)
            {
                throw new InvalidOperationException($"Task UID format configuration not found for this organisation.");
            }

            // Newtonsoft deserialises nested objects inside Dictionary<string, object> as JObject,
            // hence the cast. Any other JSON shape yields null and is reported as an invalid
            // format.
            var formatOptions = (taskPreferences["TaskUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
            {
                throw new InvalidOperationException($"Invalid Task UID format. Please verify UID format configuration in organisation preferences.");
            }

            return formatOptions;
        }

        /// <summary>
        /// Walks the configured attributes in order and joins their values with the separator, "/"
        /// by default. With attributes OrganisationShortCode, SiteShortCode, TaskCategoryShortCode,
        /// FiveDigitSerialNumber and codes ORG, S1, CAT, the prefix is "ORG/S1/CAT".
        /// </summary>
        private string BuildTaskUidPrefix(TaskShortCodesDTO shortCodes, InspectionUIDFormatOptions formatOptions)
        {
            var separator = formatOptions.Separator ?? "/";
            var optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();
            var prefixParts = new List<string>();

            foreach (var attribute in formatOptions.Attributes)
            {
                // A site code is dropped only when SiteShortCode is listed as optional and the
                // code is empty.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                // A blank category code is dropped whether or not the attribute is optional.
                if (attribute == "TaskCategoryShortCode" && string.IsNullOrWhiteSpace(shortCodes.TaskCategoryShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // The serial-number attribute adds nothing to the prefix.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        prefixParts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        prefixParts.Add(shortCodes.SiteShortCode);
                        break;
                    case "TaskCategoryShortCode":
                        prefixParts.Add(shortCodes.TaskCategoryShortCode);
                        break;
                    case "CurrentYear":
                        // Takes the last two digits of the current UTC year.
                        prefixParts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "Ta_SSC":
                        prefixParts.Add("TA");
                        break;
                    case "At_SSC":
                        prefixParts.Add("AT");
                        break;
                    default:
                        // An unknown attribute aborts prefix building. In
                        // CreateBulkImportTasksAsync that fails every row of the batch.
                        throw new InvalidOperationException($"Unknown UID attribute: {attribute}");
                }
            }

            return string.Join(separator, prefixParts);
        }

        /// <summary>
        /// Collects every comma-separated identifier from all rows, trimmed and de-duplicated
        /// case-insensitively, so active users are fetched in one repository call. Rows "U1, u1"
        /// and "U2" yield the identifiers U1 and U2.
        /// </summary>
        private List<UserDBO> PreloadAssigneeUsersForImport(int orgId, List<TaskBulkImportRowDTO> rows)
        {
            var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.AssignedTo))
                {
                    continue;
                }

                foreach (var item in row.AssignedTo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => !string.IsNullOrWhiteSpace(item)))
                {
                    identifiers.Add(item);
                }
            }

            if (!identifiers.Any())
            {
                // When no row names an assignee, an empty list is returned without touching the
                // database.
                return new List<UserDBO>();
            }

            var userRepo = new UsersRepo(_conn);
            return userRepo.GetActiveUsersByEmailOrUid(orgId, identifiers.ToList());
        }

        /// <summary>
        /// Gathers every problem in the row instead of stopping at the first. On any error it
        /// returns null and sets message to the errors joined by spaces; otherwise it returns a
        /// validated DTO. It reads the shared context and adds to its site and category caches.
        /// </summary>
        private TaskBulkImportValidatedRowDTO ValidateBulkImportRow(int orgId, TaskBulkImportRowDTO row, BulkImportContext context, string taskModuleCustomName, out string message)
        {
            message = null;
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(row.Site))
            {
                errors.Add("Site is required.");
            }

            if (string.IsNullOrWhiteSpace(row.TaskCategory))
            {
                errors.Add(string.Format("{0} Category is required.", taskModuleCustomName));
            }

            if (string.IsNullOrWhiteSpace(row.TaskDescription))
            {
                errors.Add(string.Format("{0} Description is required.", taskModuleCustomName));
            }

            var priority = Priority.Low;
            // Matching ignores case, and spaces become underscores to fit enum member names.
            // Enum.TryParse also accepts numeric text, so the explicit Low/Medium/High check
            // rejects any other enum value a number might map to.
            if (string.IsNullOrWhiteSpace(row.Priority) || !Enum.TryParse(row.Priority.Trim().Replace(" ", "_"), true, out priority) || (priority != Priority.Low && priority != Priority.Medium && priority != Priority.High))
            {
                errors.Add("Priority must be Low, Medium, or High.");
            }

            DateTime? dueDate = null;
            if (!string.IsNullOrWhiteSpace(row.DueDate))
            {
                var dueDateStr = row.DueDate.Trim();
                var parsed = false;
                var parsedDate = DateTime.MinValue;
                // Exact formats are tried first, in array order, under the invariant culture. Then
                // comes a general invariant parse, then a current-culture parse. Day-first formats
                // come before month-first ones, so "03-04" followed by a four-digit year is read
                // as 3 April. A month-first format is reached only when the day-first reading
                // fails, as with 12-31.
                var dateFormats = new[] {
                    "dd-MMM-yyyy", "d-MMM-yyyy", "dd-MMM-yy", "d-MMM-yy",
                    "dd-MM-yyyy", "d-MM-yyyy", "dd-MM-yy", "d-MM-yy",
                    "d-M-yyyy", "d-M-yy",
                    "M-d-yyyy", "M-d-yy", "MM-dd-yyyy", "MM-dd-yy",
                    "yyyy-MM-dd",
                    "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy"
                };
                parsed = DateTime.TryParseExact(dueDateStr, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)
                    || DateTime.TryParse(dueDateStr, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsedDate)
                    || DateTime.TryParse(dueDateStr, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsedDate);

                if (parsed)
                {
                    dueDate = parsedDate;
                }
                else
                {
                    // If no text parse succeeds, a number that DateUtil accepts as an Excel date
                    // is treated as an Excel serial date and converted with FromOADate. This
                    // covers due dates that arrive as numeric cells.
                    double oaDate;
                    if (double.TryParse(dueDateStr, NumberStyles.Float, CultureInfo.InvariantCulture, out oaDate) && DateUtil.IsValidExcelDate(oaDate))
                    {
                        dueDate = DateTime.FromOADate(oaDate);
                    }
                    else
                    {
                        errors.Add("Due Date must be a valid date such as dd-MMM-yyyy, dd-MM-yyyy, or yyyy-MM-dd.");
                    }
                }
            }

            LocationDBO site = null;
            if (!string.IsNullOrWhiteSpace(row.Site))
            {
                // The trimmed name is looked up first in the context cache. Only sites that were
                // found and have an Id are cached, so an unknown name is queried again on each row
                // that uses it.
                var siteName = row.Site.Trim();
                if (!context.SiteCache.TryGetValue(siteName, out site))
                {
                    site = context.IncidentsRepo.GetLocationbyorgIdandLocationName(orgId, siteName);
                    if (site != null && site.Id.HasValue)
                    {
                        // The name lookup result is replaced by the record fetched by Id when one
                        // is returned. That record is the one cached and used for SiteShortCode
                        // later.
                        var fullSite = context.IncidentsRepo.GetLocationByOrgIdAndId(orgId, site.Id.Value);
                        if (fullSite != null)
                        {
                            site = fullSite;
                        }
                        context.SiteCache[siteName] = site;
                    }
                }

                if (site == null || !site.Id.HasValue)
                {
                    errors.Add("Site was not found.");
                }
                else if (context.AccessibleSiteIds == null || !context.AccessibleSiteIds.Contains(site.Id.Value))
                {
                    errors.Add("Current user does not have access to the site.");
                }
            }

            TaskCategoryDBO category = null;
            if (site != null && site.Id.HasValue && !string.IsNullOrWhiteSpace(row.TaskCategory))
            {
                // The cache key combines site Id and category name, for example "12|Electrical",
                // so the same category name at two sites resolves separately. Lookups that find
                // nothing are not cached.
                var categoryName = $"{site.Id.Value}|{row.TaskCategory.Trim()}";
                if (!context.CategoryCache.TryGetValue(categoryName, out category))
                {
                    category = _repo.GetTaskCategoryByNameForSite(orgId, row.TaskCategory.Trim(), site.Id.Value);
                    if (category != null)
                    {
                        context.CategoryCache[categoryName] = category;
                    }
                }

                if (category == null)
                {
                    errors.Add(string.Format("{0} Category was not found for the selected site.", taskModuleCustomName));
                }
                else if (string.IsNullOrWhiteSpace(category.ShortCode))
                {
                    // A category without a short code is rejected.
                    errors.Add("Task Category short code not found for the given ID.");
                }
            }

            var assigneeIds = new List<int>();
            if (!string.IsNullOrWhiteSpace(row.AssignedTo))
            {
                string assignedToMessage;
                // Names are resolved only against the users preloaded in the context; this call
                // makes no further user query. Any resolution message becomes a row error.
                assigneeIds = ResolveTaskImportAssignees(row.AssignedTo, context.PreloadedAssigneeUsers, out assignedToMessage);
                if (!string.IsNullOrWhiteSpace(assignedToMessage))
                {
                    errors.Add(assignedToMessage);
                }
            }

            // A row with at least one resolved assignee gets the Assigned status, and any other
            // row gets Open. An id of 0 means the status was missing when the context was built.
            var taskStatusId = assigneeIds.Any() ? context.AssignedStatusId : context.OpenStatusId;
            if (taskStatusId <= 0)
            {
                errors.Add("Task status was not found.");
            }

            var warnings = new List<string>();
            // Checklist answers are resolved whenever a category was found, even if other errors
            // exist. Their warnings are kept only when the row passes, and warnings never block
            // the row.
            var checklistAnswers = category != null
                ? ResolveTaskImportChecklistAnswers(row, category.Id, context, warnings)
                : new List<TaskBulkImportChecklistAnswerDTO>();

            if (errors.Any())
            {
                message = string.Join(" ", errors);
                return null;
            }

            // Reaching this point guarantees site and category are non-null with ids, because
            // every path that leaves them null also adds an error.
            return new TaskBulkImportValidatedRowDTO
            {
                RowNumber = row.RowNumber,
                SiteId = site.Id.Value,
                SiteShortCode = site.SiteShortCode,
                TaskCategoryId = category.Id,
                CategoryShortCode = category.ShortCode,
                TaskDescription = row.TaskDescription.Trim(),
                DueDate = dueDate,
                Priority = (byte)priority,
                TaskStatusId = taskStatusId,
                AssigneeIds = assigneeIds,
                ChecklistAnswers = checklistAnswers,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Builds every TasksDBO first, each with a freshly generated TaskUid and one shared UTC
        /// timestamp. tasksToCreate stays index-aligned with rows. The database work is all or
        /// nothing: a failure before commit gives every row the same generic error and no task id.
        /// </summary>
        private async Task<List<TaskBulkImportCreateResultDTO>> CreateBulkImportTasksAsync(int orgId, List<TaskBulkImportValidatedRowDTO> rows, BulkImportContext context)
        {
            MySqlTransaction transaction = null;
            try
            {
                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime now = DateTime.UtcNow;
                var tasksToCreate = new List<TasksDBO>();
                foreach (var row in rows)
                {
                    var shortCodes = new TaskShortCodesDTO
                    {
                        OrganisationShortCode = context.Organisation.OrganisationShortCode,
                        SiteShortCode = row.SiteShortCode,
                        TaskCategoryShortCode = row.CategoryShortCode
                    };

                    tasksToCreate.Add(new TasksDBO
                    {
                        OrganisationId = orgId,
                        SiteId = row.SiteId,
                        DueDate = row.DueDate,
                        Priority = row.Priority,
                        TaskDescription = row.TaskDescription,
                        TaskStatus = row.TaskStatusId,
                        CreatedBy = currentUserId,
                        CreatedOn = now,
                        ModifiedBy = currentUserId,
                        ModifiedOn = now,
                        Status = RecordStatus.Active,
                        TaskCategoryId = row.TaskCategoryId,
                        TaskUid = context.GenerateNextTaskUid(shortCodes, BuildTaskUidPrefix)
                    });
                }

                // The connection is opened only for the transactional part and is closed in the
                // finally block whatever the outcome.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var insertResults = await _repo.BulkCreateTask(tasksToCreate, transaction);

                // Inserted ids are matched back to rows by TaskUid, not by position. Two identical
                // UIDs in one batch would make ToDictionary throw and fail the whole import.
                var uidToTaskIdMap = insertResults.ToDictionary(x => x.TaskUid, x => x.Id);
                var allTaskAssignees = new List<TaskAssigneeDBO>();
                var taskIdsWithAssignees = new List<int>();
                var results = new List<TaskBulkImportCreateResultDTO>();
                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    var task = tasksToCreate[i];
                    var taskId = uidToTaskIdMap[task.TaskUid];
                    if (row.AssigneeIds != null && row.AssigneeIds.Any())
                    {
                        taskIdsWithAssignees.Add(taskId);
                        allTaskAssignees.AddRange(row.AssigneeIds.Select(userId => new TaskAssigneeDBO
                        {
                            OrganisationId = orgId,
                            TaskId = taskId,
                            UserId = userId,
                            CreatedBy = currentUserId,
                            CreatedOn = now,
                            ModifiedBy = currentUserId,
                            ModifiedOn = now,
                            Status = 1
                        }));
                    }

                    results.Add(new TaskBulkImportCreateResultDTO { RowNumber = row.RowNumber, TaskId = taskId, TaskUid = task.TaskUid });
                }

                if (allTaskAssignees.Any())
                {
                    await _repo.BulkInsertTaskAssigneesAsync(allTaskAssignees, transaction);
                }

                // Checklist answers use the task ids in results and are written inside the same
                // transaction, so they commit or roll back with the tasks.
                await InsertBulkImportChecklistAnswersAsync(rows, results, currentUserId, now, transaction);

                transaction.Commit();
                // Cleared after commit so the catch block never tries to roll back a transaction
                // that already committed.
                transaction = null;

                // Audit comments are written one task at a time after commit. A failure is logged
                // and does not change the returned results, because the tasks already exist.
                foreach (var result in results)
                {
                    try
                    {
                        await AuditLogCreateTaskComment(result.TaskId, orgId, context.TimeZone);
                    }
                    catch (Exception auditEx)
                    {
                        LogError(auditEx, null, "CreateBulkImportTasksAsync");
                    }
                }

                if (taskIdsWithAssignees.Any())
                {
                    try
                    {
                        // Notifications go out in one batch for all tasks that have assignees, and
                        // failures are only logged.
                        await BulkSendTaskAssigneeNotifications(taskIdsWithAssignees, orgId);
                    }
                    catch (Exception notifyEx)
                    {
                        LogError(notifyEx, null, "CreateBulkImportTasksAsync");
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                // Rollback runs only when the failure came before commit. Every row then reports
                // the same generic message with no TaskId or TaskUid.
                transaction?.Rollback();
                LogError(ex, null, "CreateBulkImportTasksAsync");
                return rows.Select(row => new TaskBulkImportCreateResultDTO
                {
                    RowNumber = row.RowNumber,
                    ErrorMessage = "An unexpected error occurred."
                }).ToList();
            }
            finally
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// Keeps only non-blank cells, trimmed and keyed case-insensitively by header text. A row
        /// with no checklist answers gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ReadImportChecklistValues(IRow row, Dictionary<string, int> checklistColumns)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in checklistColumns)
            {
                var value = GetCellText(row.GetCell(column.Value));
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values[column.Key] = value.Trim();
                }
            }

            return values;
        }

        /// <summary>
        /// Checklists are cached per category in the context, so each category is fetched at most
        /// once per import. Whatever the repository returns, including an empty list, is cached.
        /// </summary>
        private List<TaskCategoryChecklistDTO> GetImportChecklists(int categoryId, BulkImportContext context)
        {
            List<TaskCategoryChecklistDTO> checklists;
            if (!context.ChecklistsByCategoryId.TryGetValue(categoryId, out checklists))
            {
                checklists = _repo.GetChecklistsByCategoryIds(new List<int> { categoryId });
                context.ChecklistsByCategoryId[categoryId] = checklists;
            }

            return checklists;
        }

        private List<ChecklistOptionDTO> GetImportChecklistOptions(int checklistId, BulkImportContext context)
        {
            List<ChecklistOptionDTO> options;
            if (!context.OptionsByChecklistId.TryGetValue(checklistId, out options))
            {
                var optionsByChecklist = _repo.GetChecklistOptionsByChecklistIds(new List<int> { checklistId });
                // A checklist that has no options in the repository result gets an empty list.
                // That list is cached too, so it is not queried again.
                options = optionsByChecklist.ContainsKey(checklistId) ? optionsByChecklist[checklistId] : new List<ChecklistOptionDTO>();
                context.OptionsByChecklistId[checklistId] = options;
            }

            return options;
        }
    }
}

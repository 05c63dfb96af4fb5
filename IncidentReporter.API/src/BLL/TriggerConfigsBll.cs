/*
 * Manages trigger configurations per organisation, module, category and trigger event, and reports
 * every outcome as a BaseResponse instead of throwing. Each public method except the dropdown
 * lookup first runs ValidateContextAsync, then works through ModuleTriggerConfigsRepo instances
 * built from the stored connection string. GetModuleColumnsAsync lists a module table's
 * configurable columns, labelled by ToFriendlyLabel, together with its allowed target modules.
 * GetTriggerConfigsAsync turns flat joined rows into nested trigger objects.
 * SyncTriggerConfigsAsync validates and normalises the submitted triggers, then in one transaction
 * inserts or updates each, replaces its mappings and soft-disables the ones left out;
 * DeleteTriggerConfigAsync soft-deletes one trigger and its mappings together.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.TriggerConfigs;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public class TriggerConfigsBll : BaseBLL
    {
        /// <summary>
        /// Supplies CurentUserId, which is written as the acting user on every insert, update and
        /// soft delete in the sync and delete paths.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Each repository and each MySqlConnection in this class is built from this string when it
        /// is needed; none is kept between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Column names matched here are dropped from the module column list; the comparer makes
        /// the match case-insensitive, so "ID" and "Site_Id" are excluded as well.
        /// </summary>
        private static readonly HashSet<string> ExcludedExact =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "id",
                "organisation_id",
                "status",
                "uid",
                "site_id",
                "category_id"
            };

        /// <summary>
        /// A column is also dropped when it ends with any of these, ignoring case: "created_by" and
        /// "closed_on" go, "record_state" goes, and "workflow_state_type_id" goes through the last
        /// entry because it ends in "_id" and "_state" would not catch it.
        /// </summary>
        private static readonly string[] ExcludedSuffixes =
        {
            "_by",
            "_on",
            "_state",
            "state_type_id"
        };

        /// <summary>
        /// A column survives only if it fails both the exact and the suffix test; the original
        /// order is kept, so the result follows the order the repository returned.
        /// </summary>
        private static List<string> FilterModuleColumns(IEnumerable<string> rawColumns)
        {
            return rawColumns
                .Where(col =>
                    !ExcludedExact.Contains(col) &&
                    !ExcludedSuffixes.Any(suffix =>
                        col.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>
        /// Only stores its arguments; no connection is opened and no lookup is made until a method
        /// runs.
        /// </summary>
        public TriggerConfigsBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Post-admin common guard used by every trigger method. Returns an error message, or null when the context is valid.
        /// </summary>
        private async Task<string> ValidateContextAsync(int orgId, int? moduleId = null, int? categoryId = null, MySqlConnection conn = null, MySqlTransaction tx = null)
        {
            // The organisation lookup goes through OrganisationRepo on its own, without the conn
            // or tx arguments, and happens before any module check, so an unknown org is reported
            // first.
            OrganisationRepo organisationRepo = new OrganisationRepo(_connectionString);
            OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                return "No Organisation found for given orgId";
            }

            // Module and category checks run only when a moduleId is passed;
            // DeleteTriggerConfigAsync passes only orgId, so it checks the organisation alone.
            if (moduleId.HasValue)
            {
                ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);
                bool isOpened = false;
                // A caller's connection is reused so the checks can run inside its transaction;
                // otherwise a connection is opened here, and isOpened records that this method
                // owns it.
                MySqlConnection useConn = conn;
                if (useConn == null)
                {
                    useConn = new MySqlConnection(_connectionString);
                    await useConn.OpenAsync().ConfigureAwait(false);
                    isOpened = true;
                }

                try
                {
                    bool isValidModule = await repo.IsValidModuleIdAsync(moduleId.Value, useConn, tx).ConfigureAwait(false);
                    if (!isValidModule)
                    {
                        return "No module found for given moduleId";
                    }

                    // A null or non-positive category means the request is not scoped to a
                    // category, so no category check is made; GetTriggerConfigsAsync passes an
                    // int, so a 0 from it also skips this check.
                    if (categoryId.HasValue && categoryId.Value > 0)
                    {
                        bool isValidCategory = await repo.IsValidCategoryIdAsync(orgId, moduleId.Value, categoryId.Value, useConn, tx).ConfigureAwait(false);
                        if (!isValidCategory)
                        {
                            return "Category not found.";
                        }
                    }
                }
                finally
                {
                    // Only a connection opened in this method is closed here; a caller's
                    // connection stays open for the transaction that is still running on it.
                    if (isOpened)
                    {
                        useConn.Close();
                        useConn.Dispose();
                    }
                }
            }

            // Null is the success signal; callers treat any non-null string as the user-facing
            // failure message.
            return null;
        }

        /// <summary>
        /// Title-cases an underscore-separated column identifier into a display label without any
        /// hardcoded mapping: "record_reference_no" -> "Record Reference No", "date_time_visit" ->
        /// "Date Time Visit". A trailing "id" segment is dropped ("priority_id" -> "Priority")
        /// while a standalone "id" column renders as "ID"; other segments of up to three letters
        /// ("ON", "OR"), bar a few short joining words, are uppercased.
        /// </summary>
        public static string ToFriendlyLabel(string columnName)
        {
            // Null, empty and whitespace-only names all give an empty label instead of throwing.
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return string.Empty;
            }

            // Empty segments are discarded, so "__" leaves no parts and returns empty, and
            // "site__name" splits the same way as "site_name".
            string[] parts = columnName.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return string.Empty;
            }

            List<string> words = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                // Each segment is lowercased first, so the original casing is lost: "RecordRef"
                // becomes "Recordref" and "Priority_ID" still loses its trailing id.
                string part = parts[i].ToLowerInvariant();

                // Only a final "id" is handled this way: in "priority_id" it is dropped and gives
                // "Priority", in "id" alone it gives "ID", and in "id_number" the first segment is
                // not last, so it falls to the short-word rule and gives "ID Number".
                if (i == parts.Length - 1 && part == "id")
                {
                    if (parts.Length == 1)
                    {
                        words.Add("ID");
                    }
                }
                else if (part == "no")
                {
                    // This runs before the length rule, so "no" gives "No" rather than "NO", as in
                    // "record_reference_no" -> "Record Reference No".
                    words.Add("No");
                }
                else if (part.Length <= 3 && part != "and" && part != "for" && part != "the" && part != "by" && part != "to" && part != "of")
                {
                    // Segments of three letters or fewer that are not in the joining-word list are
                    // treated as acronyms: "sla_due" gives "SLA Due", while "by" and "of" fall
                    // through and are title-cased as "By" and "Of".
                    words.Add(part.ToUpperInvariant());
                }
                else
                {
                    // Part is never empty here because empty entries were removed during the
                    // split, so indexing part[0] is within range.
                    words.Add(char.ToUpperInvariant(part[0]) + part.Substring(1));
                }
            }

            return string.Join(" ", words);
        }

        public async Task<BaseResponse> GetModuleColumnsAsync(int orgId, int moduleId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Passing moduleId checks that the module exists before its table name is looked
                // up.
                string contextError = await ValidateContextAsync(orgId, moduleId).ConfigureAwait(false);
                if (contextError != null)
                {
                    response.Message = contextError;
                    return response;
                }

                ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);

                // A module with no table mapping is reported as a Fail response instead of being
                // queried with an empty name.
                string tableName = await repo.GetModuleTableNameAsync(moduleId).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    response.Message = $"No table mapping found for moduleId {moduleId}.";
                    return response;
                }

                List<string> rawColumns = await repo.GetColumnsByTableNameAsync(tableName).ConfigureAwait(false);
                // Audit, status, ownership and key columns are filtered out first;
                // "source_record_id" is appended afterwards, so it is always the last column
                // whatever the table contains.
                List<string> moduleColumns = FilterModuleColumns(rawColumns);
                moduleColumns.Add("source_record_id");

                List<ColumnDisplayDto> formattedColumns = moduleColumns
                    .Select(col => new ColumnDisplayDto
                    {
                        DbColumn = col,
                        DisplayLabel = ToFriendlyLabel(col)
                    })
                    .ToList();

                LogInfo($"Fetching target modules for OrgId: {orgId}, SourceModuleId: {moduleId}");
                // The targets are only the modules the repository allows for this organisation and
                // source module; the result may be null, which the code below guards against.
                List<TargetModuleDto> targetModules = await repo.GetAllowedTargetModulesAsync(orgId, moduleId).ConfigureAwait(false);

                // flag the target modules whose status can be updated by a trigger
                foreach (var target in targetModules ?? new List<TargetModuleDto>())
                {
                    // The flag comes from ModuleStatusRepo.SupportsModule, the same test
                    // ValidateStatusMappings uses, so the client is offered a status-update target
                    // only when a sync would accept it.
                    target.SupportsStatusUpdate = ModuleStatusRepo.SupportsModule(target.ModuleId);
                }

                LogInfo($"Target modules fetched count: {targetModules?.Count ?? 0}");
                if (targetModules != null && targetModules.Any())
                {
                    LogInfo($"Target modules returned: {string.Join(", ", targetModules.Select(m => $"{m.ModuleId} ({m.ModuleName})"))}");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Module columns fetched successfully.";
                response.Data = new ModuleColumnsResponseDto
                {
                    ModuleId = moduleId,
                    Columns = formattedColumns,
                    TargetModules = targetModules
                };
            }
            catch (Exception ex)
            {
                // Any exception, including one from a repository call, becomes an Error response
                // with a generic message; the details go only to LogError.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        public async Task<BaseResponse> GetTriggerConfigsAsync(int orgId, int moduleId, int categoryId, string triggerEvent)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The category check runs only for a positive categoryId, so 0 fetches without
                // confirming that a category exists.
                string contextError = await ValidateContextAsync(orgId, moduleId, categoryId).ConfigureAwait(false);
                if (contextError != null)
                {
                    response.Message = contextError;
                    return response;
                }

                ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);

                // The result has one row per config and field mapping, so a config with three
                // mappings arrives as three rows that repeat the config's own columns.
                List<TriggerConfigFlatRowDto> flatRows = await repo
                    .GetTriggerConfigsWithMappingsAsync(orgId, moduleId, categoryId, triggerEvent)
                    .ConfigureAwait(false);

                // status mappings are fetched in one batch query, then attached to each config below
                List<TriggerStatusMappingRowDto> statusRows = await repo
                    .GetStatusMappingsByConfigIdsAsync(flatRows.Select(r => r.ConfigId).Distinct().ToList())
                    .ConfigureAwait(false);
                // ToLookup returns an empty sequence for a missing key, so a config without status
                // mappings gets an empty StatusMappings list instead of failing.
                var statusMappingsByConfig = statusRows.ToLookup(
                    r => r.TriggerConfigId,
                    r => new TriggerStatusMappingDto
                    {
                        MappingId = r.MappingId,
                        SourceStateTypeId = r.SourceStateTypeId,
                        TargetStateTypeId = r.TargetStateTypeId
                    });

                // Rows are grouped by ConfigId and the config-level fields are taken from the
                // first row of each group, since they repeat on every row of that config.
                List<TriggerConfigResponseDto> triggers = flatRows
                    .GroupBy(r => r.ConfigId)
                    .Select(g =>
                    {
                        TriggerConfigFlatRowDto first = g.First();
                        return new TriggerConfigResponseDto
                        {
                            ConfigId = first.ConfigId,
                            Name = first.Name,
                            Status = first.Status,
                            TriggerEvent = first.TriggerEvent,
                            ActionType = first.ActionType,
                            Transitions = DeserializeTransitions(first.TriggerFromStatusId),
                            Conditions = DeserializeConditions(first.ConditionCheckId),
                            TargetModuleId = first.TargetModuleId,
                            TargetModuleTypeId = first.TargetModuleTypeId,
                            EnableReverseAssociation = first.EnableReverseAssociation,
                            ReverseSectionId = first.ReverseSectionId,
                            ReverseCheckId = first.ReverseCheckId,
                            Mappings = g
                                .Where(r => r.MappingId.HasValue)
                                .Select(r => new TriggerMappingResponseDto
                                {
                                    MappingId = r.MappingId.Value,
                                    SourceType = r.SourceType,
                                    SourceDbColumn = r.SourceDbColumn,
                                    SourceSectionId = r.SourceSectionId,
                                    SourceCheckId = r.SourceCheckId,
                                    SourceStaticValue = r.SourceStaticValue,
                                    TargetType = r.TargetType,
                                    TargetDbColumn = r.TargetDbColumn,
                                    TargetSectionId = r.TargetSectionId,
                                    TargetCheckId = r.TargetCheckId
                                })
                                .ToList(),
                            StatusMappings = statusMappingsByConfig[first.ConfigId].ToList()
                        };
                    })
                    .ToList();

                response.Status = ResponseStatus.Success;
                response.Message = "Trigger configurations fetched successfully.";
                response.Data = new GetTriggerConfigsResponseDto
                {
                    Triggers = triggers
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        public async Task<BaseResponse> SyncTriggerConfigsAsync(int orgId, int moduleId, int? categoryId, SyncTriggerConfigsRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;
            MySqlTransaction tx = null;

            try
            {
                // The payload is checked before any database work; an empty Triggers list passes
                // here and, further down, disables every active trigger in the context.
                if (request == null || request.Triggers == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                string contextError = await ValidateContextAsync(orgId, moduleId, categoryId).ConfigureAwait(false);
                if (contextError != null)
                {
                    response.Message = contextError;
                    return response;
                }

                // ValidateTriggerItem also normalises each item (default action type, clearing
                // fields that do not apply), and those changes are what gets persisted;
                // FirstOrDefault stops at the first failing item, so only one error is reported.
                string validationError = request.Triggers.Select(ValidateTriggerItem).FirstOrDefault(error => error != null);
                if (validationError == null)
                {
                    // The database-backed state check runs only once every item has passed the
                    // structural checks, which guarantees each active update_status item has a
                    // non-empty StatusMappings list here.
                    validationError = await ValidateStatusMappingStatesAsync(orgId, moduleId, request.Triggers).ConfigureAwait(false);
                }
                if (validationError != null)
                {
                    response.Message = validationError;
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // One timestamp is used for every row written in this sync, so all inserts,
                // updates and soft deletes of one request carry the same time.
                DateTime utcNow = DateTime.UtcNow;

                ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);

                // Everything from here to the commit shares this connection and transaction, so a
                // failure at any step rolls back all the creates, updates and disables together.
                conn = new MySqlConnection(_connectionString);
                conn.Open();
                tx = conn.BeginTransaction();

                // reconcile scoped to the (organisation, module, category, event) context - a trigger is
                // category-scoped, so reconciling org-wide would disable every other category's triggers
                List<int> existingIds = await repo
                    .GetActiveConfigIdsByContextAsync(orgId, moduleId, categoryId, request.TriggerEvent, conn, tx)
                    .ConfigureAwait(false);

                // IDs that exist in this context at all, including disabled ones, so a submitted
                // trigger that was since disabled is updated rather than duplicated
                HashSet<int> contextIds = await repo
                    .GetAllConfigIdsByContextAsync(orgId, moduleId, categoryId, request.TriggerEvent, conn, tx)
                    .ConfigureAwait(false);

                // An item carrying an id outside this organisation, module, category and event is
                // rejected before any write, so a sync cannot update a trigger that belongs to
                // another context.
                SyncTriggerItemDto unknownId = request.Triggers.FirstOrDefault(item =>
                    item.ConfigId.HasValue && item.ConfigId.Value > 0 && !contextIds.Contains(item.ConfigId.Value));
                if (unknownId != null)
                {
                    tx.Rollback();
                    response.Message = $"Trigger '{unknownId.Name}' was not found for this category. Reload the triggers and try again.";
                    return response;
                }

                int createdCount = 0;
                int updatedCount = 0;
                int totalMappingsSaved = 0;
                HashSet<int> touchedIds = new HashSet<int>();
                List<SyncedTriggerResultDto> resultTriggers = new List<SyncedTriggerResultDto>();

                foreach (SyncTriggerItemDto item in request.Triggers)
                {
                    int resolvedId;

                    // A positive ConfigId means update, and null or non-positive means insert; a
                    // trigger that had been disabled is in contextIds, so it is updated here
                    // instead of being inserted again.
                    if (item.ConfigId.HasValue && item.ConfigId.Value > 0)
                    {
                        await repo.UpdateTriggerConfigAsync(orgId, item.ConfigId.Value, item, userId, utcNow, conn, tx).ConfigureAwait(false);
                        resolvedId = item.ConfigId.Value;
                        updatedCount++;
                    }
                    else
                    {
                        resolvedId = await repo.InsertTriggerConfigAsync(orgId, moduleId, categoryId, request.TriggerEvent, item, userId, utcNow, conn, tx).ConfigureAwait(false);
                        createdCount++;
                    }

                    // Field mappings are replaced outright: the existing rows are deleted and the
                    // submitted list is inserted, so a mapping left out of the request is gone
                    // afterwards.
                    await repo.DeleteMappingsByConfigIdAsync(resolvedId, conn, tx).ConfigureAwait(false);

                    List<TriggerMappingDto> mappings = item.Mappings ?? new List<TriggerMappingDto>();
                    await repo.BulkInsertMappingsAsync(resolvedId, mappings, userId, utcNow, conn, tx).ConfigureAwait(false);
                    // Status mappings are replaced by soft-deleting the current rows before the
                    // new ones are inserted; for a create_record item StatusMappings has already
                    // been set to null by ValidateTriggerItem.
                    await repo.SoftDeleteStatusMappingsByConfigIdAsync(resolvedId, userId, utcNow, conn, tx).ConfigureAwait(false);
                    await repo.BulkInsertStatusMappingsAsync(resolvedId, item.StatusMappings, userId, utcNow, conn, tx).ConfigureAwait(false);
                    // The total counts only field mappings, not status mappings; for example two
                    // triggers with 3 and 0 field mappings give 3.
                    totalMappingsSaved += mappings.Count;

                    touchedIds.Add(resolvedId);
                    resultTriggers.Add(new SyncedTriggerResultDto
                    {
                        ConfigId = resolvedId,
                        Name = item.Name,
                        Status = item.Status
                    });
                }

                // soft-disable only this context's triggers that the request did not send back - the
                // reconcile is scoped by category, so triggers configured for other categories of the
                // same module and event are never touched
                List<int> orphanIds = existingIds.Where(id => !touchedIds.Contains(id)).ToList();
                await repo.SoftDeleteTriggerConfigsAsync(orphanIds, userId, utcNow, conn, tx).ConfigureAwait(false);

                tx.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Triggers synchronized successfully.";
                response.Data = new SyncTriggerConfigsSummaryDto
                {
                    CreatedCount = createdCount,
                    UpdatedCount = updatedCount,
                    DisabledCount = orphanIds.Count,
                    TotalMappingsSaved = totalMappingsSaved,
                    Triggers = resultTriggers
                };
            }
            catch (Exception ex)
            {
                // The transaction is null if the failure came before BeginTransaction, such as
                // failing to open the connection, so the rollback is skipped in that case.
                tx?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            finally
            {
                // Every return path, including the early returns after a rollback, passes through
                // here, so a connection opened by this method is closed however the method ends.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            return response;
        }

        public async Task<BaseResponse> DeleteTriggerConfigAsync(int orgId, int configId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;
            MySqlTransaction tx = null;

            try
            {
                // Only the organisation is checked; the trigger's module and category are not
                // needed because the soft delete itself is limited to orgId and configId.
                string contextError = await ValidateContextAsync(orgId).ConfigureAwait(false);
                if (contextError != null)
                {
                    response.Message = contextError;
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);

                conn = new MySqlConnection(_connectionString);
                conn.Open();
                tx = conn.BeginTransaction();

                int affected = await repo.SoftDeleteTriggerConfigByIdAsync(orgId, configId, userId, utcNow, conn, tx).ConfigureAwait(false);
                // Zero affected rows means no matching row for this organisation; the transaction
                // is rolled back and a Fail response is returned instead of an error.
                if (affected <= 0)
                {
                    tx.Rollback();
                    response.Message = "Trigger configuration not found or already deleted.";
                    return response;
                }

                // Unlike the sync path, which hard-deletes field mappings, deletion here
                // soft-deletes them along with the status mappings, in the same transaction as the
                // config.
                await repo.SoftDeleteMappingsByConfigIdAsync(configId, userId, utcNow, conn, tx).ConfigureAwait(false);
                await repo.SoftDeleteStatusMappingsByConfigIdAsync(configId, userId, utcNow, conn, tx).ConfigureAwait(false);

                tx.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Trigger configuration deleted successfully.";
                response.Data = new { ConfigId = configId };
            }
            catch (Exception ex)
            {
                tx?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            return response;
        }

        public BaseResponse GetTriggerConfigsDropdowns()
        {
            // Status starts as Success because no lookup can fail for a missing record; only an
            // exception while building the lists turns it into Error.
            BaseResponse response = new BaseResponse(ResponseStatus.Success)
            {
                Message = "Trigger configuration dropdowns fetched successfully."
            };

            try
            {
                // Each entry of the two constant collections becomes one dropdown option, with the
                // key as Value and the text as Label, in the order the collection enumerates them.
                response.Data = new TriggerConfigsDropdownsResponseDto
                {
                    ConditionOperators = ConstantsDBO.TriggerConditionOperators
                        .Select(x => new DropdownOptionDto { Value = x.Key, Label = x.Value })
                        .ToList(),
                    SourceTypes = ConstantsDBO.TriggerSourceTypes
                        .Select(x => new DropdownOptionDto { Value = x.Key, Label = x.Value })
                        .ToList()
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        private static string ValidateTriggerItem(SyncTriggerItemDto item)
        {
            // A blank action type defaults to create_record, and the default is written back to
            // the item, so it is saved that way.
            if (string.IsNullOrWhiteSpace(item.ActionType))
            {
                item.ActionType = "create_record";
            }

            // Action types are compared case-insensitively, so "Update_Status" is accepted but
            // stored with the casing that was sent.
            if (string.Equals(item.ActionType, "create_record", StringComparison.OrdinalIgnoreCase))
            {
                // status mappings only apply to status updates - never persist them for a create record
                item.StatusMappings = null;

                // A create_record trigger is only required to name a target category; its field
                // mappings are not validated here.
                if (!item.TargetModuleTypeId.HasValue)
                {
                    return $"Trigger '{item.Name}': target category is required.";
                }

                return null;
            }

            // Anything other than the two known actions is rejected, so a typo does not silently
            // become a create_record.
            if (!string.Equals(item.ActionType, "update_status", StringComparison.OrdinalIgnoreCase))
            {
                return $"Trigger '{item.Name}': action type must be create_record or update_status.";
            }

            // a status-update trigger has no mapping grid and no reverse association
            item.Mappings = null;
            item.EnableReverseAssociation = 0;
            item.ReverseSectionId = null;
            item.ReverseCheckId = null;

            return ValidateStatusMappings(item);
        }

        /// <summary>
        /// Every status mapping's source must be a status of the source module, and its target must be a
        /// status of the target module - so a forged id, or a pair that could never form a real transition,
        /// is rejected. A module's status types are looked up once per module for the request.
        /// </summary>
        private async Task<string> ValidateStatusMappingStatesAsync(int orgId, int sourceModuleId, List<SyncTriggerItemDto> triggers)
        {
            // Only active (Status 1) update_status triggers are checked against real states;
            // disabled ones have already passed the structural checks and skip the lookup.
            List<SyncTriggerItemDto> statusTriggers = triggers
                .Where(item => item.Status == 1 && string.Equals(item.ActionType, "update_status", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (statusTriggers.Count == 0)
            {
                return null;
            }

            ModuleTriggerConfigsRepo repo = new ModuleTriggerConfigsRepo(_connectionString);
            // Cache of state type ids per module, shared by all triggers in this request, so each
            // module is looked up at most once.
            Dictionary<int, HashSet<int>> stateTypesByModule = new Dictionary<int, HashSet<int>>();

            // The source module's states are loaded once, before the loop, because every trigger
            // in the request uses the same source module.
            HashSet<int> sourceStates = await GetStateTypeIdsAsync(repo, orgId, sourceModuleId, stateTypesByModule).ConfigureAwait(false);

            foreach (SyncTriggerItemDto item in statusTriggers)
            {
                // StatusMappings is non-empty here because ValidateStatusMappings already passed
                // for this item; the first failing trigger ends the check with its message.
                if (item.StatusMappings.Any(m => !sourceStates.Contains(m.SourceStateTypeId)))
                {
                    return $"Trigger '{item.Name}': a source status is not a status of this module.";
                }

                // Targets that repeat, or that equal the source module, come from the cache:
                // triggers targeting modules 5, 5 and 8 from source 3 make three lookups in total.
                HashSet<int> targetStates = await GetStateTypeIdsAsync(repo, orgId, item.TargetModuleId.Value, stateTypesByModule).ConfigureAwait(false);
                if (item.StatusMappings.Any(m => !targetStates.Contains(m.TargetStateTypeId)))
                {
                    return $"Trigger '{item.Name}': a target status is not a status of the target module.";
                }
            }

            return null;
        }

        private static async Task<HashSet<int>> GetStateTypeIdsAsync(
            ModuleTriggerConfigsRepo repo,
            int orgId,
            int moduleId,
            Dictionary<int, HashSet<int>> cache)
        {
            // The cache key is the module id alone, which holds because the caller passes one
            // orgId for the whole request.
            if (!cache.TryGetValue(moduleId, out HashSet<int> stateIds))
            {
                stateIds = await repo.GetActiveStateTypeIdsAsync(orgId, moduleId).ConfigureAwait(false);
                cache[moduleId] = stateIds;
            }

            return stateIds;
        }

        private static string ValidateStatusMappings(SyncTriggerItemDto item)
        {
            // Checked before the mappings themselves; a missing TargetModuleId is tested as 0.
            if (!ModuleStatusRepo.SupportsModule(item.TargetModuleId ?? 0))
            {
                return $"Trigger '{item.Name}': the target module does not support status updates.";
            }

            List<TriggerStatusMappingDto> mappings = item.StatusMappings;
            if (mappings == null || mappings.Count == 0)
            {
                return $"Trigger '{item.Name}': add at least one status mapping.";
            }

            // A null entry or a non-positive id on either side fails the item, so every mapping
            // names a real source and a real target status.
            if (mappings.Any(m => m == null || m.SourceStateTypeId <= 0 || m.TargetStateTypeId <= 0))
            {
                return $"Trigger '{item.Name}': every status mapping needs a source and a target status.";
            }

            // A source status may appear only once, while several sources may share one target:
            // [(3→7), (4→7)] passes and [(3→7), (3→8)] fails.
            if (mappings.GroupBy(m => m.SourceStateTypeId).Any(group => group.Count() > 1))
            {
                return $"Trigger '{item.Name}': a source status can be mapped only once.";
            }

            return null;
        }

        /// <summary>
        /// Reads the TriggerFromStatusId column as a JSON array of transitions; whitespace, a JSON
        /// null or text that does not parse all give an empty list.
        /// </summary>
        private static List<TransitionDto> DeserializeTransitions(string triggerFromStatusId)
        {
            if (string.IsNullOrWhiteSpace(triggerFromStatusId))
            {
                return new List<TransitionDto>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<TransitionDto>>(triggerFromStatusId) ?? new List<TransitionDto>();
            }
            catch
            {
                return new List<TransitionDto>();
            }
        }

        /// <summary>
        /// Reads the ConditionCheckId column as a JSON array of condition rules, with the same
        /// empty-list fallback as DeserializeTransitions.
        /// </summary>
        private static List<ConditionRuleDto> DeserializeConditions(string conditionCheckId)
        {
            if (string.IsNullOrWhiteSpace(conditionCheckId))
            {
                return new List<ConditionRuleDto>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<ConditionRuleDto>>(conditionCheckId) ?? new List<ConditionRuleDto>();
            }
            catch
            {
                return new List<ConditionRuleDto>();
            }
        }
    }
}

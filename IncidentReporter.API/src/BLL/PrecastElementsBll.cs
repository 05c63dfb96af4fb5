/*
 * Exposes create, read, update, soft-delete, aggregate and bulk-edit operations on precast
 * elements for one organisation, and wraps each result in a BaseResponse that starts as Fail and
 * becomes Success or Error. All repositories share a single MySqlConnection created per instance.
 * Write paths open that connection themselves, run their repository calls inside one transaction,
 * commit or roll back, and close the connection in a finally block. Derived values (FullId,
 * tonnage, stage) are recomputed here or in the repository whenever their inputs change. Custom
 * attributes live as a JSON string on the row and travel as a string dictionary in requests and
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Precast;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each public method catches every exception, logs it under the method name and returns a
    /// generic Error response, so callers inspect Status rather than catching.
    /// </summary>
    public class PrecastElementsBll : BaseBLL
    {
        /// <summary>
        /// Upper bound for page size when the MAX_PAGE_LIMIT app setting is missing, unparsable or
        /// not positive.
        /// </summary>
        private const int DefaultMaxPageLimit = 1000;
        /// <summary>
        /// Requests with more entries than this are refused before any database work starts.
        /// </summary>
        private const int MaxBulkChanges = 5000;

        /// <summary>
        /// Supplies CurentUserId, which is stamped into the created-by and modified-by columns on
        /// every write.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Shared by both repositories and by OrganisationMissingAsync; write methods open and
        /// close it, so an instance should not run two writes at once.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly PrecastElementsRepo _elementsRepo;
        private readonly PrecastColumnsRepo _columnsRepo;

        /// <summary>
        /// Only builds objects; no connection is opened here.
        /// </summary>
        public PrecastElementsBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _elementsRepo = new PrecastElementsRepo(_conn);
            _columnsRepo = new PrecastColumnsRepo(_conn);
        }

        /// <summary>
        /// Validates the organisation, then returns one page of elements plus the total record
        /// count so the caller can page.
        /// </summary>
        public async Task<BaseResponse> GetAsync(int orgId, PrecastElementsFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                // A null filter becomes a default filter so the page-limit clamp and the
                // repository always receive an object.
                filter = filter ?? new PrecastElementsFilter();
                // Overwrites whatever the caller asked for with a value between 1 and the
                // configured maximum; see ClampPageLimit for worked numbers.
                filter.PageLimit = ClampPageLimit(filter.PageLimit);

                // Each element row is then mapped through MapToResponse, which also computes its
                // stage and parses its custom attributes.
                var result = await _elementsRepo.GetAsync(orgId, filter).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Message = "Precast elements fetched successfully";
                response.Data = new PrecastElementsListResponseDto
                {
                    Elements = result.Elements.Select(MapToResponse).ToList(),
                    TotalNumberOfRecords = result.TotalRecords
                };
            }
            catch (Exception exp)
            {
                LogError(exp, null, "GetAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Unlike GetAsync, the filter's page limit is not clamped here; the repository's aggregate
        /// result is returned as Data unchanged.
        /// </summary>
        public async Task<BaseResponse> AggregateAsync(int orgId, PrecastElementsFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = await _elementsRepo
                    .AggregateAsync(orgId, filter ?? new PrecastElementsFilter())
                    .ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                LogError(exp, null, "AggregateAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Looks up the element only by orgId and id; a miss leaves Status as Fail with a not-found
        /// message rather than an error.
        /// </summary>
        public async Task<BaseResponse> GetByIdAsync(int orgId, long id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var element = await _elementsRepo.GetByIdAsync(orgId, id).ConfigureAwait(false);
                if (element == null)
                {
                    response.Message = "No precast element found for the given Id";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = MapToResponse(element);
            }
            catch (Exception exp)
            {
                LogError(exp, null, "GetByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Builds a new active row from the request, fills in derived fields, inserts it inside a
        /// transaction and returns the mapped row with its new id.
        /// </summary>
        public async Task<BaseResponse> CreateAsync(int orgId, CreatePrecastElementRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch block can roll back whatever was started
            // before the failure.
            MySqlTransaction transaction = null;
            try
            {
                // Checked before the organisation lookup so a null payload never reaches the
                // database.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                // One timestamp serves both CreatedOn and ModifiedOn, so a fresh row shows
                // identical values; UTC is used.
                var userId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                // A blank ElementType falls back to "wall_panel"; an explicit TonnageMt wins,
                // otherwise tonnage is derived from VolM3; FullId always comes from SdId and
                // UniqueId; an empty CustomAttrs dictionary is stored as null.
                var element = new PrecastElementDbo
                {
                    OrgId = orgId,
                    ProjectId = request.ProjectId,
                    TowerId = request.TowerId,
                    ElementType = string.IsNullOrWhiteSpace(request.ElementType) ? "wall_panel" : request.ElementType,
                    UniqueId = request.UniqueId,
                    SdId = request.SdId,
                    FullId = PrecastDerivations.DeriveFullId(request.SdId, request.UniqueId),
                    Level = request.Level,
                    Length = request.Length,
                    Width = request.Width,
                    Thickness = request.Thickness,
                    VolM3 = request.VolM3,
                    TonnageMt = request.TonnageMt ?? PrecastDerivations.DeriveTonnage(request.VolM3),
                    Pour = request.Pour,
                    Grade = request.Grade,
                    PlanCastDate = request.PlanCastDate,
                    CastedDate = request.CastedDate,
                    PlanDispatchDate = request.PlanDispatchDate,
                    DispatchDate = request.DispatchDate,
                    PlannedErectionDate = request.PlannedErectionDate,
                    ErectionDate = request.ErectionDate,
                    CastingRemarks = request.CastingRemarks,
                    DispatchRemarks = request.DispatchRemarks,
                    ErectionRemarks = request.ErectionRemarks,
                    CustomAttrs = SerializeCustomAttrs(request.CustomAttrs),
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                };

                // The connection is opened explicitly only here, right before the transaction,
                // because BeginTransaction needs an open connection.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var newId = await _elementsRepo.InsertAsync(element, transaction).ConfigureAwait(false);
                // A non-positive id is treated as a failed insert: the transaction is rolled back
                // and the caller gets Fail, not Error.
                if (newId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create the precast element";
                    return response;
                }

                transaction.Commit();
                // The id is copied onto the in-memory object only after commit, so the returned
                // DTO reflects the stored row.
                element.Id = newId;

                response.Status = ResponseStatus.Success;
                response.Message = "Precast element created successfully";
                response.Data = MapToResponse(element);
            }
            catch (Exception exp)
            {
                transaction?.Rollback();
                LogError(exp, null, "CreateAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the shared connection
                // is closed before the next call reuses it.
                CloseConnectionIfOpen();
            }

            return response;
        }

        /// <summary>
        /// Partial update: loads the current row, overwrites only the fields the request supplies,
        /// recomputes derived values and saves the whole row in one transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateAsync(int orgId, long id, UpdatePrecastElementRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The existing row is needed because the update writes back every column, so unset
                // request fields keep their stored values.
                var element = await _elementsRepo.GetByIdAsync(orgId, id).ConfigureAwait(false);
                if (element == null)
                {
                    response.Message = "No precast element found for the given Id";
                    return response;
                }

                // Tracks whether either component of FullId was supplied, so FullId is rebuilt
                // only when needed.
                var idChanged = false;
                // A null field means leave unchanged, so these fields cannot be cleared to null
                // through this method.
                if (request.UniqueId != null) { element.UniqueId = request.UniqueId; idChanged = true; }
                if (request.SdId != null) { element.SdId = request.SdId; idChanged = true; }
                if (request.Level != null) element.Level = request.Level;
                if (request.ProjectId.HasValue) element.ProjectId = request.ProjectId;
                if (request.TowerId.HasValue) element.TowerId = request.TowerId;
                if (request.Length.HasValue) element.Length = request.Length;
                if (request.Width.HasValue) element.Width = request.Width;
                if (request.Thickness.HasValue) element.Thickness = request.Thickness;

                // Example: VolM3 = 2 with no TonnageMt re-derives tonnage from 2; VolM3 = 2 with
                // TonnageMt = 5 skips the derivation and the next statement stores 5.
                if (request.VolM3.HasValue)
                {
                    element.VolM3 = request.VolM3;
                    if (!request.TonnageMt.HasValue)
                    {
                        element.TonnageMt = PrecastDerivations.DeriveTonnage(element.VolM3);
                    }
                }
                // Also applies when only TonnageMt is sent, letting the caller override tonnage
                // without touching volume.
                if (request.TonnageMt.HasValue) element.TonnageMt = request.TonnageMt;
                if (request.Pour != null) element.Pour = request.Pour;
                if (request.Grade != null) element.Grade = request.Grade;
                if (request.PlanCastDate.HasValue) element.PlanCastDate = request.PlanCastDate;
                if (request.CastedDate.HasValue) element.CastedDate = request.CastedDate;
                if (request.PlanDispatchDate.HasValue) element.PlanDispatchDate = request.PlanDispatchDate;
                if (request.DispatchDate.HasValue) element.DispatchDate = request.DispatchDate;
                if (request.PlannedErectionDate.HasValue) element.PlannedErectionDate = request.PlannedErectionDate;
                if (request.ErectionDate.HasValue) element.ErectionDate = request.ErectionDate;
                if (request.CastingRemarks != null) element.CastingRemarks = request.CastingRemarks;
                if (request.DispatchRemarks != null) element.DispatchRemarks = request.DispatchRemarks;
                if (request.ErectionRemarks != null) element.ErectionRemarks = request.ErectionRemarks;

                // Uses the element's values after the merge, so sending just SdId rebuilds FullId
                // with the new SdId and the stored UniqueId.
                if (idChanged)
                {
                    element.FullId = PrecastDerivations.DeriveFullId(element.SdId, element.UniqueId);
                }

                // Merges rather than replaces: existing {"a":"1","b":"2"} with incoming {"b":"3"}
                // becomes {"a":"1","b":"3"}. Keys absent from the request are kept.
                if (request.CustomAttrs != null)
                {
                    element.CustomAttrs = SerializeCustomAttrs(
                        MergeCustomAttrs(element.CustomAttrs, request.CustomAttrs));
                }

                // Created fields are left as loaded; only the modified pair changes.
                element.ModifiedBy = _currentUserDetails.CurentUserId;
                element.ModifiedOn = DateTime.UtcNow;

                // The read above ran before this explicit open, so the row could change between
                // the read and this write.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                await _elementsRepo.UpdateAsync(element, transaction).ConfigureAwait(false);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast element updated successfully";
                response.Data = MapToResponse(element);
            }
            catch (Exception exp)
            {
                transaction?.Rollback();
                LogError(exp, null, "UpdateAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        /// <summary>
        /// Soft delete: the row is first checked to exist for this organisation, then marked
        /// deleted in a transaction with the current user id.
        /// </summary>
        public async Task<BaseResponse> DeleteAsync(int orgId, long id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var element = await _elementsRepo.GetByIdAsync(orgId, id).ConfigureAwait(false);
                if (element == null)
                {
                    response.Message = "No precast element found for the given Id";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // The response carries no Data on success, only the message.
                await _elementsRepo
                    .SoftDeleteAsync(orgId, id, _currentUserDetails.CurentUserId, transaction)
                    .ConfigureAwait(false);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast element deleted successfully";
            }
            catch (Exception exp)
            {
                transaction?.Rollback();
                LogError(exp, null, "DeleteAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        /// <summary>
        /// Applies a list of field-level edits to many elements in one transaction, with all or
        /// nothing semantics, then recomputes FullId and tonnage for the affected rows.
        /// </summary>
        public async Task<BaseResponse> BulkUpdateAsync(int orgId, PrecastBulkUpdateRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // Empty change lists are rejected as invalid rather than treated as a successful
                // no-op.
                if (request == null || request.Changes == null || !request.Changes.Any())
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Example: 5000 changes pass, 5001 are refused with Fail before the organisation
                // lookup.
                if (request.Changes.Count > MaxBulkChanges)
                {
                    response.Message = "Too many changes in a single bulk update";
                    return response;
                }

                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                // Column definitions are always fetched for the "wall_panel" element type,
                // whatever the type of the rows being edited.
                var columns = await _columnsRepo
                    .GetColumnsAsync(orgId, "wall_panel")
                    .ConfigureAwait(false);

                // Column class matches case-insensitively, but field names are later matched
                // against these keys case-sensitively.
                var customKeys = new HashSet<string>(
                    columns.Where(c => string.Equals(
                        c.ColumnClass, "custom",
                        StringComparison.OrdinalIgnoreCase)).Select(c => c.Key),
                    StringComparer.Ordinal);

                var userId = _currentUserDetails.CurentUserId;

                // Sets collect element ids so each row is recomputed once even when several
                // changes touch it.
                var recomputeFullId = new HashSet<long>();
                var volChanged = new HashSet<long>();
                var tonnageExplicit = new HashSet<long>();

                _conn.Open();
                transaction = _conn.BeginTransaction();

                foreach (var change in request.Changes)
                {
                    // Core columns are checked first, so a field name that is both a writable core
                    // field and a custom key is written to the core column.
                    if (PrecastFieldMap.TryGetWritableColumn(change.Field, out var column))
                    {
                        // An empty string clears a core column to null; custom fields below
                        // receive the raw value, empty string included.
                        object value = string.IsNullOrEmpty(change.Value) ? null : (object)change.Value;
                        await _elementsRepo.UpdateCoreFieldAsync(
                            orgId, change.Id, column, value, userId, transaction).ConfigureAwait(false);

                        // Compares against the mapped database column name, not the incoming field
                        // name.
                        if (column == "unique_id" || column == "sd_id") recomputeFullId.Add(change.Id);
                        if (column == "vol_m3") volChanged.Add(change.Id);
                        if (column == "tonnage_mt") tonnageExplicit.Add(change.Id);
                    }
                    else if (customKeys.Contains(change.Field))
                    {
                        // Builds a JSON path that targets a single key inside the
                        // custom-attributes document, quoted so keys with dots or spaces address
                        // one member.
                        var jsonPath = "$.\"" + change.Field + "\"";
                        await _elementsRepo.UpdateCustomFieldAsync(
                            orgId, change.Id, jsonPath, change.Value, userId, transaction)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Any unrecognised field aborts the whole batch, undoing changes already
                        // applied in this transaction.
                        transaction.Rollback();
                        response.Message = "Unknown field in bulk update: " + change.Field;
                        return response;
                    }
                }

                // Example: if element 7 changed vol_m3 and tonnage_mt in the same batch, its
                // explicit tonnage is kept; if only vol_m3 changed, tonnage is recomputed.
                var tonnageRecompute = volChanged.Where(id => !tonnageExplicit.Contains(id));

                // Both recomputations run inside the same transaction after all edits, so they see
                // the final unique_id, sd_id and vol_m3 values.
                await _elementsRepo.RecomputeFullIdAsync(orgId, recomputeFullId, transaction)
                    .ConfigureAwait(false);
                await _elementsRepo.RecomputeTonnageAsync(orgId, tonnageRecompute, transaction)
                    .ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast element updated successfully";
                // Data is the number of change entries received, not the number of distinct rows
                // affected.
                response.Data = request.Changes.Count;
            }
            catch (Exception exp)
            {
                transaction?.Rollback();
                LogError(exp, null, "BulkUpdateAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        /// <summary>
        /// Returns true and writes a not-found message into the response when the organisation does
        /// not exist; the status stays Fail so callers can return the response as-is.
        /// </summary>
        private async Task<bool> OrganisationMissingAsync(int orgId, BaseResponse response)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                response.Message = "No Organisation found for given orgId";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Worked cases with no setting: requested null or 0 gives 1000, 250 gives 250, 5000 gives
        /// 1000; with MAX_PAGE_LIMIT set to 200, a request of 500 gives 200.
        /// </summary>
        private int ClampPageLimit(int? requested)
        {
            var maxLimit = DefaultMaxPageLimit;
            // Reads the setting on every call, so a config change takes effect without rebuilding
            // this object.
            if (int.TryParse(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"], out var configured)
                && configured > 0)
            {
                maxLimit = configured;
            }

            // Missing or non-positive requests get the maximum page size, not an error.
            if (!requested.HasValue || requested.Value <= 0)
            {
                return maxLimit;
            }
            return Math.Min(requested.Value, maxLimit);
        }

        /// <summary>
        /// Guards the close so methods that return before opening the connection can still share
        /// the same finally block.
        /// </summary>
        private void CloseConnectionIfOpen()
        {
            if (_conn.State == System.Data.ConnectionState.Open)
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// Null and empty dictionaries both serialize to null, so the column never holds an empty
        /// JSON object from this path.
        /// </summary>
        private static string SerializeCustomAttrs(Dictionary<string, string> attrs)
        {
            if (attrs == null || attrs.Count <= 0)
            {
                return null;
            }
            return JsonConvert.SerializeObject(attrs);
        }

        /// <summary>
        /// Never returns null: blank text, a JSON null literal or malformed JSON all yield an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> DeserializeCustomAttrs(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>();
            }
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>();
            }
            catch (JsonException)
            {
                // Swallowing the parse error means one corrupt row cannot fail a whole list
                // response.
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// The stored attributes are the base and incoming entries overwrite them key by key;
        /// nothing is removed.
        /// </summary>
        private static Dictionary<string, string> MergeCustomAttrs(
            string existingJson, Dictionary<string, string> incoming)
        {
            var merged = DeserializeCustomAttrs(existingJson);
            foreach (var kvp in incoming)
            {
                // Indexer assignment adds new keys and replaces existing ones; a null incoming
                // value is kept as a key with a null value.
                merged[kvp.Key] = kvp.Value;
            }
            return merged;
        }

        /// <summary>
        /// Copies stored columns straight through, computes Stage from the casted, dispatch and
        /// erection dates, and parses custom attributes, so stage is never read from storage.
        /// </summary>
        private static PrecastElementResponseDto MapToResponse(PrecastElementDbo dbo)
        {
            return new PrecastElementResponseDto
            {
                Id = dbo.Id,
                OrgId = dbo.OrgId,
                ProjectId = dbo.ProjectId,
                TowerId = dbo.TowerId,
                ElementType = dbo.ElementType,
                UniqueId = dbo.UniqueId,
                SdId = dbo.SdId,
                FullId = dbo.FullId,
                Level = dbo.Level,
                Length = dbo.Length,
                Width = dbo.Width,
                Thickness = dbo.Thickness,
                VolM3 = dbo.VolM3,
                TonnageMt = dbo.TonnageMt,
                Pour = dbo.Pour,
                Grade = dbo.Grade,
                PlanCastDate = dbo.PlanCastDate,
                CastedDate = dbo.CastedDate,
                PlanDispatchDate = dbo.PlanDispatchDate,
                DispatchDate = dbo.DispatchDate,
                PlannedErectionDate = dbo.PlannedErectionDate,
                ErectionDate = dbo.ErectionDate,
                CastingRemarks = dbo.CastingRemarks,
                DispatchRemarks = dbo.DispatchRemarks,
                ErectionRemarks = dbo.ErectionRemarks,
                Stage = PrecastDerivations.ComputeStage(dbo.CastedDate, dbo.DispatchDate, dbo.ErectionDate),
                CustomAttrs = DeserializeCustomAttrs(dbo.CustomAttrs),
                CreatedOn = dbo.CreatedOn,
                ModifiedOn = dbo.ModifiedOn
            };
        }
    }
}

/*
 * Manages an organisation's precast column definitions in MySQL: listing, adding custom columns,
 * editing label, visibility and order, soft-deleting, and seeding wall panel columns. Every public
 * method starts with a BaseResponse set to Fail and validates the request or the organisation. It
 * then goes through PrecastColumnsRepo, which shares this instance's single MySqlConnection with
 * OrganisationRepo. Write methods open that connection, do their work inside one transaction,
 * commit, and close the connection in a finally block. Exceptions are logged and turned into an
 * Error status with a generic message, so callers never see raw database errors.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Precast;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Precast column management (list, create, update, delete) and the
    /// wall panel spine seeder.
    /// </summary>
    public class PrecastColumnsBll : BaseBLL
    {
        /// <summary>
        /// The set is case-insensitive, so "Number" or "DATE" pass the check; NormalizeDataType
        /// then lowercases whatever it accepts.
        /// </summary>
        private static readonly HashSet<string> AllowedDataTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "text", "number", "date"
        };

        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// This one connection is instance state shared by both repositories. The write methods
        /// open it and always close it again before returning.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly PrecastColumnsRepo _columnsRepo;

        /// <summary>
        /// The constructor only builds the connection object; nothing is opened until a write
        /// method runs.
        /// </summary>
        public PrecastColumnsBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _columnsRepo = new PrecastColumnsRepo(_conn);
        }

        // ------------------------------------------------------- get columns
        /// <summary>
        /// Gets the columns for an org + element type.
        /// </summary>
        public async Task<BaseResponse> GetColumnsAsync(int orgId, string elementType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // On a missing organisation the helper has already put the message on the
                // response, so returning it gives the caller a Fail status with that text.
                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                // A null or blank element type falls back to "wall_panel", the same default
                // CreateColumnAsync applies.
                var normalizedType = string.IsNullOrWhiteSpace(elementType) ? "wall_panel" : elementType;
                var columns = await _columnsRepo.GetColumnsAsync(orgId, normalizedType).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = columns.Select(ToResponseDto).ToList();
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetColumnsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        // ---------------------------------------------------- create column
        /// <summary>
        /// Adds a custom column. The key and sort order are derived server-side.
        /// </summary>
        public async Task<BaseResponse> CreateColumnAsync(int orgId, CreatePrecastColumnRequestDto request)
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

                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                // The element type resolves the same way as in GetColumnsAsync, so the key and
                // sort order below are computed against the right set of columns.
                var elementType = string.IsNullOrWhiteSpace(request.ElementType) ? "wall_panel" : request.ElementType;
                var existingColumns = await _columnsRepo.GetColumnsAsync(orgId, elementType).ConfigureAwait(false);

                // Keys only have to be unique among this org's columns of this element type, so
                // only those are passed to EnsureUniqueKey.
                var existingKeys = existingColumns.Select(c => c.Key).ToList();
                var key = PrecastColumnKeyHelper.EnsureUniqueKey(
                    PrecastColumnKeyHelper.Slugify(request.Label),
                    existingKeys);
                // The new column goes after the current highest sort order. For example, existing
                // orders 1, 2 and 5 give 6. With no columns, DefaultIfEmpty(0) gives 0 + 1 = 1.
                // The result is cast back to short.
                var sortOrder = (short)(existingColumns.Select(c => c.SortOrder).DefaultIfEmpty(0).Max() + 1);

                // The same user id and timestamp fill both the created and modified audit fields
                // of the new row.
                var userId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;
                // Columns made here are always "custom", visible and active, so they can be
                // deleted later. Core columns come from elsewhere, such as the seeder.
                var column = new PrecastColumnDbo
                {
                    OrgId = orgId,
                    ElementType = elementType,
                    Key = key,
                    Label = request.Label,
                    DataType = NormalizeDataType(request.DataType),
                    ColumnClass = "custom",
                    Visible = true,
                    SortOrder = sortOrder,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                };

                // The connection is opened only after the read-only lookups above, so the
                // transaction covers just the insert.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                var columnId = await _columnsRepo.InsertColumnAsync(column, transaction).ConfigureAwait(false);

                // A non-positive id from the insert counts as failure: the transaction is rolled
                // back and a Fail response is returned.
                if (columnId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create the precast column";
                    return response;
                }

                transaction.Commit();

                // The generated id is copied onto the object only after the commit, so the
                // returned DTO carries the real database id.
                column.Id = columnId;
                response.Status = ResponseStatus.Success;
                response.Message = "Precast column created successfully";
                response.Data = ToResponseDto(column);
            }
            catch (Exception ex)
            {
                // The transaction is null if the failure happened before BeginTransaction, for
                // example during the organisation check. The null-conditional skips the rollback
                // in that case.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateColumnAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // This also runs on the early returns above, so the connection is closed whichever
                // way the method exits.
                CloseConnectionIfOpen();
            }

            return response;
        }

        // ---------------------------------------------------- update column
        /// <summary>
        /// Updates a column's editable state: label, visibility, sort order.
        /// </summary>
        public async Task<BaseResponse> UpdateColumnAsync(int orgId, int id, UpdatePrecastColumnRequestDto request)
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

                // The lookup uses both orgId and id. There is no separate organisation check here;
                // a column that is not found gives a Fail response.
                var existing = await _columnsRepo.GetColumnByIdAsync(orgId, id).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Message = "No precast column found for the given Id";
                    return response;
                }

                // This is a partial update. A blank label or a null Visible or SortOrder keeps the
                // stored value. For example, a request that carries only Visible = false changes
                // just the visibility.
                existing.Label = string.IsNullOrWhiteSpace(request.Label) ? existing.Label : request.Label;
                existing.Visible = request.Visible ?? existing.Visible;
                existing.SortOrder = request.SortOrder ?? existing.SortOrder;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // The whole modified row is written back, including the refreshed ModifiedBy and
                // ModifiedOn set above.
                await _columnsRepo.UpdateColumnAsync(existing, transaction).ConfigureAwait(false);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast column updated successfully";
                response.Data = ToResponseDto(existing);
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateColumnAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        // ---------------------------------------------------- delete column
        /// <summary>
        /// Soft deletes a custom column. Core columns are protected.
        /// </summary>
        public async Task<BaseResponse> DeleteColumnAsync(int orgId, int id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var existing = await _columnsRepo.GetColumnByIdAsync(orgId, id).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Message = "No precast column found for the given Id";
                    return response;
                }

                // Core columns are refused whatever their letter case, with a Fail response
                // telling the caller to hide them instead.
                if (string.Equals(existing.ColumnClass, "core", StringComparison.OrdinalIgnoreCase))
                {
                    response.Message = "Core columns cannot be deleted; hide them instead";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // The current user id is passed so the soft delete can record who removed the
                // column.
                await _columnsRepo.SoftDeleteColumnAsync(orgId, id, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast column deleted successfully";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteColumnAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        // -------------------------------------------------- seed wall spine
        /// <summary>
        /// Copies the wall panel columns into precast columns and returns the number of rows copied.
        /// </summary>
        public async Task<BaseResponse> SeedWallPanelSpineAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (await OrganisationMissingAsync(orgId, response).ConfigureAwait(false))
                {
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // The repository does the copying inside this transaction and returns the number
                // of rows copied. That count becomes the response Data.
                var rowsCopied = await _columnsRepo.SeedWallPanelSpineAsync(orgId, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Precast columns fetched successfully";
                response.Data = rowsCopied;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(SeedWallPanelSpineAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                CloseConnectionIfOpen();
            }

            return response;
        }

        // ------------------------------------------------------------ utils
        /// <summary>
        /// Checks whether the organisation exists and sets the response message when it does not.
        /// </summary>
        private async Task<bool> OrganisationMissingAsync(int orgId, BaseResponse response)
        {
            // The organisation lookup runs on the same shared connection as the column repository.
            var orgRepo = new OrganisationRepo(_conn);
            var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                response.Message = "No Organisation found for given orgId";
                return true;
            }

            return false;
        }

        private void CloseConnectionIfOpen()
        {
            // The state check lets every finally block call this, whether or not the method got as
            // far as opening the connection.
            if (_conn.State == System.Data.ConnectionState.Open)
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// Unknown, null or blank values become "text"; accepted ones are lowercased. For example,
        /// "Date" gives "date", "currency" gives "text" and null gives "text".
        /// </summary>
        private static string NormalizeDataType(string dataType)
        {
            return !string.IsNullOrWhiteSpace(dataType) && AllowedDataTypes.Contains(dataType)
                ? dataType.ToLowerInvariant()
                : "text";
        }

        /// <summary>
        /// Only the display and editing fields are exposed; org, element type, audit fields and
        /// record status are left out of the response.
        /// </summary>
        private static PrecastColumnResponseDto ToResponseDto(PrecastColumnDbo dbo)
        {
            return new PrecastColumnResponseDto
            {
                Id = dbo.Id,
                Key = dbo.Key,
                Label = dbo.Label,
                DataType = dbo.DataType,
                ColumnClass = dbo.ColumnClass,
                Visible = dbo.Visible,
                SortOrder = dbo.SortOrder
            };
        }
    }
}

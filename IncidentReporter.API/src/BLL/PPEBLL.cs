/*
 * Business rules for PPE items, which are tied to an organisation's sites, and for issuing them to
 * workers: issues with their issued items, returns, issuance statuses, history comments,
 * attachments and an Excel export of the issue list. Every public method starts from a Fail
 * response, sets Success only once all its steps have run, and sends any exception to SetError,
 * which logs it and turns the response into Error. One MySqlConnection is shared with the
 * repository. Methods open it only around a transaction and close it in their finally block.
 * Writes that must land together (an item with its site mappings, an issue with its issued items)
 * share one transaction, while history rows and attachment deletions are written after the commit.
 * Uploads, the history comment and the export read the current HttpContext.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// PPE items of an organisation (on its sites) and their issuance to workers: issues with their issued items,
    /// returns, statuses, history, attachments and the issue list export. One instance serves one request.
    /// </summary>
    public class PPEBLL : BaseBLL
    {
        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// The repository is built on this same connection, so a transaction begun here covers the
        /// repository calls that receive it. Because methods open and close this connection, one
        /// instance must not run two writing methods at once.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly PPERepo _repo;

        public PPEBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new PPERepo(_conn);
        }

        #region PPE items

        public async Task<BaseResponse> CreatePPEItem(int orgId, CreatePPEItemDTO request)
        {
            // Every early return below leaves this Fail status in place and adds a message, so
            // callers can tell a rejected request (Fail) from an exception (Error).
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.ItemName))
                {
                    response.Message = "Item name is required.";
                    return response;
                }
                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    response.Message = "At least one site is required.";
                    return response;
                }
                string itemName = request.ItemName.Trim();
                // The trimmed name is checked against every requested site. For example, " Gloves
                // " becomes "Gloves", and if site 2 of sites [1, 2] already has a "Gloves" item,
                // nothing is written.
                var duplicates = _repo.GetDuplicateSiteIdsForPPEItemName(orgId, itemName, request.SiteIds);
                if (duplicates != null && duplicates.Any())
                {
                    response.Message = "A PPE item with this name already exists on one of the sites.";
                    return response;
                }

                // The created and modified stamps use the same instant, so a new item shows as not
                // yet modified.
                var now = DateTime.UtcNow;
                var item = new PPEItemDBO
                {
                    OrganisationId = orgId,
                    ItemName = itemName,
                    PPEItemDescription = request.PPEItemDescription,
                    ReturnPeriodYears = request.ReturnPeriod?.Years,
                    ReturnPeriodMonths = request.ReturnPeriod?.Months,
                    ReturnPeriodDays = request.ReturnPeriod?.Days,
                    CreatedOn = now,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = now,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                // The connection is opened only after all validation has passed, so rejected
                // requests never hold it open.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // The id returned by the insert is needed for the site mappings. Both inserts
                // share the transaction, so an item is never left without its sites if the mapping
                // insert fails.
                item.Id = _repo.CreatePPEItem(item, orgId, transaction);
                // Site ids are de-duplicated, so [3, 3, 5] gives two mapping rows.
                _repo.InsertPPEItemSites(BuildSiteMappings(item.Id, request.SiteIds.Distinct()), transaction);
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PPE item created successfully.";
                response.Data = new { PPEItemId = item.Id };
            }
            catch (Exception ex)
            {
                // The transaction is null when the failure came before BeginTransaction, and the
                // null-conditional call avoids throwing a second exception from this catch block.
                transaction?.Rollback();
                SetError(response, ex, nameof(CreatePPEItem));
            }
            finally
            {
                // This also runs after the early returns, when the connection was never opened;
                // Close on a closed connection does nothing.
                _conn.Close();
            }
            return await Task.FromResult(response);
        }

        public async Task<BaseResponse> GetAllPPEItems(int orgId, PPEItemFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing filter is replaced by a default one, so the repository always receives
                // an instance.
                response.Data = await _repo.GetAllPPEItems(orgId, filter ?? new PPEItemFilter());
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetAllPPEItems));
            }
            return response;
        }

        public async Task<BaseResponse> GetPPEItemById(int orgId, int ppeItemId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The item is looked up within the organisation, so an id that belongs to another
                // organisation reads as not found.
                var item = _repo.GetPPEItemById(orgId, ppeItemId);
                if (item == null)
                {
                    response.Message = "PPE item not found.";
                    return response;
                }
                item.Sites = await _repo.GetPPEItemSiteMappings(ppeItemId);
                // SiteIds is a flat copy of the mapped site ids; if Sites is null, SiteIds stays
                // null instead of throwing.
                item.SiteIds = item.Sites?.Select(s => s.SiteId).ToList();
                item.PPEItemAttachment = await _repo.GetAttachmentsByEntity(ppeItemId, PPEEntityType.PPEItem);
                response.Data = item;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetPPEItemById));
            }
            return response;
        }

        public async Task<BaseResponse> UpdatePPEItem(int orgId, int ppeItemId, CreatePPEItemDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.ItemName))
                {
                    response.Message = "Item name is required.";
                    return response;
                }
                var item = _repo.GetPPEItemById(orgId, ppeItemId);
                if (item == null)
                {
                    response.Message = "PPE item not found.";
                    return response;
                }
                string itemName = request.ItemName.Trim();
                // Site ids are optional on update. A null or empty list leaves the existing site
                // mappings and skips the name check.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // A site is a conflict only when the item with that name there is a different
                    // item. For example, if item 7 is renamed "Gloves" on sites [1, 2], site 1
                    // already holds item 7 as "Gloves" and site 2 holds item 9 as "Gloves", then
                    // site 2 remains and the update is refused.
                    var duplicates = _repo.GetDuplicateSiteIdsForPPEItemName(orgId, itemName, request.SiteIds)
                        .Where(siteId => _repo.GetPPEItemIdByOrgId(orgId, itemName, siteId) != ppeItemId).ToList();
                    if (duplicates.Any())
                    {
                        response.Message = "A PPE item with this name already exists on one of the sites.";
                        return response;
                    }
                }

                // The loaded row is changed in place, so fields the DTO does not carry keep their
                // stored values.
                item.ItemName = itemName;
                item.PPEItemDescription = request.PPEItemDescription;
                item.ReturnPeriodYears = request.ReturnPeriod?.Years;
                item.ReturnPeriodMonths = request.ReturnPeriod?.Months;
                item.ReturnPeriodDays = request.ReturnPeriod?.Days;
                item.ModifiedOn = DateTime.UtcNow;
                item.ModifiedBy = _currentUserDetails.CurentUserId;

                // The item update, the removal of old site mappings and the insert of new ones
                // share one transaction, so a failed insert cannot leave the item without sites.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                await _repo.UpdatePPEItem(item, transaction);
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // All current mappings are removed and then rebuilt from the request's
                    // distinct site ids, which replaces the whole site set.
                    _repo.DeletePPEItemSites(ppeItemId, _currentUserDetails.CurentUserId, transaction);
                    _repo.InsertPPEItemSites(BuildSiteMappings(ppeItemId, request.SiteIds.Distinct()), transaction);
                }
                transaction.Commit();
                // Clearing the reference after the commit keeps the catch block from calling
                // Rollback on a transaction that is already committed if the attachment step
                // throws.
                transaction = null;
                // Attachment deletion runs outside the transaction. An exception here reports
                // Error even though the item changes are already committed.
                if (request.DeleteItemAttachmentIds != null && request.DeleteItemAttachmentIds.Any())
                    _repo.DeletePPEAttachmentsByIds(request.DeleteItemAttachmentIds, _currentUserDetails.CurentUserId);

                response.Status = ResponseStatus.Success;
                response.Message = "PPE item updated successfully.";
                response.Data = new { PPEItemId = ppeItemId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                SetError(response, ex, nameof(UpdatePPEItem));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> DeletePPEItem(int orgId, int ppeItemId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var item = _repo.GetPPEItemById(orgId, ppeItemId);
                if (item == null)
                {
                    response.Message = "PPE item not found.";
                    return response;
                }
                // ModifiedBy is set before the call so that the repository's delete records who
                // removed the item.
                item.ModifiedBy = _currentUserDetails.CurentUserId;
                // A result of zero or less means no row was changed, which is reported as a Fail
                // and not as an error.
                if (_repo.DeletePPEItem(item, orgId) <= 0)
                {
                    response.Message = "Failed to delete PPE item.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "PPE item deleted successfully.";
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(DeletePPEItem));
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Files are stored as PPEItem attachments, the same entity type GetPPEItemById reads back.
        /// </summary>
        public BaseResponse UploadPPEItemDocument(int ppeItemId)
        {
            return SaveUploadedFiles(ppeItemId, PPEEntityType.PPEItem);
        }

        #endregion

        #region PPE issues

        public async Task<BaseResponse> CreatePPEIssue(int orgId, CreatePPEIssueDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null || request.SiteId <= 0)
                {
                    response.Message = "Site is required.";
                    return response;
                }
                if (request.PPEItems == null || !request.PPEItems.Any())
                {
                    response.Message = "At least one PPE item is required.";
                    return response;
                }
                // Ids are made distinct for the check only. For example, requested items [4, 4, 6]
                // with only 4 valid on the site fail because 6 is missing.
                var itemIds = request.PPEItems.Select(i => i.PPEItemId).Distinct().ToList();
                var validIds = _repo.GetValidPPEItemId(itemIds, orgId, request.SiteId);
                if (validIds == null || itemIds.Any(id => !validIds.Contains(id)))
                {
                    response.Message = "One or more PPE items are not available on this site.";
                    return response;
                }

                var now = DateTime.UtcNow;
                // A new issue always starts in the Issued state, and the caller chooses only the
                // issuance status id.
                var issue = new PPEIssueDBO
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    IssuedBy = _currentUserDetails.CurentUserId,
                    IssuedTo = request.IssuedTo,
                    PtwId = request.PtwId,
                    IssueStatus = PPEIssueStatus.Issued,
                    PpeIssuanceStatusId = request.PpeIssuanceStatusId,
                    IssuedOn = now,
                    CreatedOn = now,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = now,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                _conn.Open();
                transaction = _conn.BeginTransaction();
                issue.Id = _repo.CreatePPEIssue(issue, transaction);
                // Each request entry becomes its own issued-item row, repeats included, and all
                // rows share the same issue time.
                await _repo.AddPPEIssueItems(request.PPEItems.Select(i => ToIssuedItem(issue.Id, i, now)).ToList(), transaction);
                transaction.Commit();
                // The reference is cleared so that a failure while writing history cannot trigger
                // Rollback on the committed transaction.
                transaction = null;

                // The history row is written after the commit. The count includes repeated
                // entries: one entry gives "Issued 1 PPE item." and three give "Issued 3 PPE
                // items.".
                _repo.InsertPpeHistory(NewHistory(issue.Id, $"Issued {request.PPEItems.Count} PPE item{(request.PPEItems.Count == 1 ? "" : "s")}."));

                response.Status = ResponseStatus.Success;
                response.Message = "PPE issued successfully.";
                response.Data = new { PPEIssueId = issue.Id };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                SetError(response, ex, nameof(CreatePPEIssue));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> GetPPEIssueById(int orgId, int ppeIssueId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var issue = await _repo.GetPpeIssueDetailsById(orgId, ppeIssueId);
                if (issue == null)
                {
                    response.Message = "PPE issue not found.";
                    return response;
                }
                response.Data = issue;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetPPEIssueById));
            }
            return response;
        }

        public async Task<BaseResponse> GetAllPPEIssues(int orgId, PPEIssueFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new PPEIssueFilter();
                // The organisation always comes from the orgId argument and overrides any value
                // set in the incoming filter.
                filter.OrganisationId = orgId;
                response.Data = await _repo.GetAllPpeIssues(orgId, filter);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetAllPPEIssues));
            }
            return response;
        }

        public async Task<BaseResponse> UpdatePPEIssue(int orgId, int ppeIssueId, UpdatePPEIssueDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload.";
                    return response;
                }
                // Unlike GetPpeIssueDetailsById, this lookup takes the issue id first and the
                // organisation id second.
                var issue = _repo.GetPPEIssueById(ppeIssueId, orgId);
                if (issue == null)
                {
                    response.Message = "PPE issue not found.";
                    return response;
                }

                var now = DateTime.UtcNow;
                // The steps run in a fixed order: update existing items, delete listed items, add
                // new items, delete attachments, then update the issue header. Only the insert of
                // new items runs in a transaction; the other steps each write on their own.
                if (request.PPEItems != null && request.PPEItems.Any())
                {
                    foreach (var item in request.PPEItems)
                    {
                        // Each submitted item is bound to this issue, whatever issue id the
                        // payload carried.
                        item.PPEIssueId = ppeIssueId;
                        // An item marked Returned with no return date gets this request's
                        // timestamp; one that already has a date keeps it.
                        if (item.ReturnedStatus == ReturnedStatus.Returned && item.ReturnedOn == null)
                            item.ReturnedOn = now;
                    }
                    await _repo.UpdatePPEIssuedItems(request.PPEItems);
                }
                if (request.DeleteIssuedItemIds != null && request.DeleteIssuedItemIds.Any())
                    _repo.DeleteIssuedItemsByIds(request.DeleteIssuedItemIds);
                if (request.NewPPEItems != null && request.NewPPEItems.Any())
                {
                    // The connection is opened and closed inside this block, because only this
                    // step uses a transaction.
                    _conn.Open();
                    transaction = _conn.BeginTransaction();
                    await _repo.AddPPEIssueItems(request.NewPPEItems.Select(i => ToIssuedItem(ppeIssueId, i, now)).ToList(), transaction);
                    transaction.Commit();
                    transaction = null;
                    _conn.Close();
                }
                if (request.DeleteAttachmentIds != null && request.DeleteAttachmentIds.Any())
                    _repo.DeletePPEAttachmentsByIds(request.DeleteAttachmentIds, _currentUserDetails.CurentUserId);

                // A null IssuedTo keeps the current recipient. CollectedBy and ReturnedOn are
                // always overwritten, including with null.
                issue.IssuedTo = request.IssuedTo ?? issue.IssuedTo;
                issue.CollectedBy = request.CollectedBy;
                issue.ReturnedOn = request.ReturnedOn;
                // A status id of zero or less keeps the current issuance status.
                if (request.PpeIssuanceStatusId > 0)
                    issue.PpeIssuanceStatusId = request.PpeIssuanceStatusId;
                // The overall status is read back only after every item change above, so returns
                // and deletions made in this request are reflected in it.
                issue.IssueStatus = await _repo.GetPPEIssueStatus(ppeIssueId);
                issue.ModifiedOn = now;
                issue.ModifiedBy = _currentUserDetails.CurentUserId;
                await _repo.UpdatePPEIssue(issue);

                _repo.InsertPpeHistory(NewHistory(ppeIssueId, "PPE issue updated."));

                response.Status = ResponseStatus.Success;
                response.Message = "PPE issue updated successfully.";
                response.Data = new { PPEIssueId = ppeIssueId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                SetError(response, ex, nameof(UpdatePPEIssue));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        public BaseResponse UploadMedia(int ppeIssueId)
        {
            return SaveUploadedFiles(ppeIssueId, PPEEntityType.PPEIssue);
        }

        /// <summary>
        /// The status text is passed to the repository unchanged.
        /// </summary>
        public async Task<BaseResponse> GetUserPPEHoldings(int orgId, int userId, string ppeIssueStatus)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetUserPPEHoldings(orgId, userId, ppeIssueStatus);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetUserPPEHoldings));
            }
            return response;
        }

        public async Task<BaseResponse> GetUserIssuedItem(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetUserIssuedItem(orgId, userId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetUserIssuedItem));
            }
            return response;
        }

        /// <summary>
        /// The organisation's issuance statuses; an organisation that has none yet gets one per PPEIssueStatus
        /// (position = its value), which the issue queries tie to by position.
        /// </summary>
        public async Task<BaseResponse> GetPPEStatuses(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var statuses = await _repo.GetPpeStatusesByOrgId(orgId);
                // Defaults are created only when the organisation has no statuses at all; an
                // organisation with some statuses is never topped up.
                if (statuses == null || !statuses.Any())
                {
                    var now = DateTime.UtcNow;
                    // Each PPEIssueStatus member becomes one row that uses the member name as both
                    // the name and the display name, with its numeric value as the position. For
                    // example, Issued is stored as "Issued" at the position equal to
                    // (int)PPEIssueStatus.Issued.
                    var defaults = Enum.GetValues(typeof(PPEIssueStatus)).Cast<PPEIssueStatus>().Select(status => new PpeStatuses
                    {
                        StatusName = status.ToString(),
                        StatusDisplayName = status.ToString(),
                        OrganisationId = orgId,
                        Position = (int)status,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        Status = (int)RecordStatus.Active
                    }).ToList();
                    _conn.Open();
                    transaction = _conn.BeginTransaction();
                    await _repo.BulkInsertPpeStatusesAsync(defaults, transaction);
                    transaction.Commit();
                    transaction = null;
                    _conn.Close();
                    // The statuses are read again after the insert, so the response holds the rows
                    // as stored instead of the list built above.
                    statuses = await _repo.GetPpeStatusesByOrgId(orgId);
                }
                response.Data = statuses;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                SetError(response, ex, nameof(GetPPEStatuses));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> GetPpeHistoryByPpeIssuanceId(int orgId, int entityId, PPEEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the entity id and type select the history; orgId plays no part in the
                // query.
                var history = await _repo.GetPpeHistoryByIssuanceId(entityId, entityType);
                response.Data = history;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(GetPpeHistoryByPpeIssuanceId));
            }
            return response;
        }

        /// <summary>
        /// A comment on the issuance's history, from the form field "Comments" of the request.
        /// </summary>
        public async Task<BaseResponse> CreatePpeHistory(int orgId, int issuanceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The issue must belong to the organisation before any comment is accepted.
                if (_repo.GetPPEIssueById(issuanceId, orgId) == null)
                {
                    response.Message = "PPE issue not found.";
                    return response;
                }
                // Outside a web request, or when the field is absent, this is null and is rejected
                // below as missing.
                string comments = HttpContext.Current?.Request?.Form["Comments"];
                if (string.IsNullOrWhiteSpace(comments))
                {
                    response.Message = "Comments are required.";
                    return response;
                }
                // The response returns the id of the new history row.
                int historyId = _repo.InsertPpeHistory(NewHistory(issuanceId, comments));
                response.Status = ResponseStatus.Success;
                response.Message = "History added successfully.";
                response.Data = new { Id = historyId };
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(CreatePpeHistory));
            }
            return await Task.FromResult(response);
        }

        public async Task<BaseResponse> ExportPPEIssues(int orgId, PPEIssueFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new PPEIssueFilter();
                filter.OrganisationId = orgId;
                // The caller's paging values are replaced with zero before the export query is
                // run.
                filter.PageNumber = 0;
                filter.PageLimit = 0;
                var issues = await _repo.GetAllPpeIssues(orgId, filter);
                var rows = issues?.PPEIssues;
                if (rows == null || !rows.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                var table = new DataTable("PPE Issues");
                // Columns come from the runtime type of the first row. Primitive, enum, string,
                // DateTime and nullable primitive properties are kept. A decimal, a nullable enum,
                // a list or a nested object is dropped, because none of those counts as primitive.
                var properties = rows.First().GetType().GetProperties()
                    .Where(p => p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)
                                || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?)
                                || Nullable.GetUnderlyingType(p.PropertyType)?.IsPrimitive == true)
                    .ToList();
                // Columns added by name alone hold strings, so every cell below is written as
                // text.
                foreach (var property in properties)
                    table.Columns.Add(property.Name);
                // Each value is turned into text with ToString, so dates follow the server
                // culture, and null values produce empty cells.
                foreach (var row in rows)
                    table.Rows.Add(properties.Select(p => p.GetValue(row)?.ToString()).ToArray());

                string folder = ConfigurationManager.AppSettings["PPE_EXPORTS_FOLDER"];
                // The file name gets a UTC timestamp whose format is read from configuration.
                string fileName = $"TELMEVO_PPE_Issues_{DateTime.UtcNow.ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"])}";
                // The same relative path serves as the local file path under the application root
                // and as the key of the uploaded copy.
                string relativePath = Path.Combine(folder, fileName + ".xlsx");
                string filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
                // The export folder is created on first use; CreateDirectory does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // The workbook holds a single sheet, because the dictionary of extra sheets is
                // empty.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>("PPE Issues", table), new Dictionary<string, DataTable>(), filePath);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                // The client receives only the relative path of the uploaded file.
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(ExportPPEIssues));
            }
            return response;
        }

        #endregion

        private List<PPEItemSiteDBO> BuildSiteMappings(int ppeItemId, IEnumerable<int> siteIds)
        {
            // One mapping is built per id it receives, with no de-duplication here, which is why
            // callers pass Distinct site ids.
            return siteIds.Select(siteId => new PPEItemSiteDBO
            {
                PPEItemId = ppeItemId,
                SiteId = siteId,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                Status = RecordStatus.Active
            }).ToList();
        }

        private static PPEIssuedItemDBO ToIssuedItem(int ppeIssueId, CreatePPEIssueItemDTO item, DateTime issuedAt)
        {
            // Every new issued item starts as NotReturned. The issue time comes from the caller,
            // so all rows built in one call share the same time.
            return new PPEIssuedItemDBO
            {
                PPEIssueId = ppeIssueId,
                PPEItemId = item.PPEItemId,
                PPEItemComments = item.PPEItemComment,
                PPEItemIssuedAt = issuedAt,
                ReturnedStatus = ReturnedStatus.NotReturned,
                PpeVariant = item.PpeVariant,
                PpeDueDate = item.PpeDueDate
            };
        }

        /// <summary>
        /// A history comment on an issuance; history rows are kept as PpeComment entries of the issuance's id, as
        /// the history query reads them.
        /// </summary>
        private PpeHistory NewHistory(int entityId, string comments)
        {
            // Creation and modification share one instant, because a history row is written once.
            var now = DateTime.UtcNow;
            return new PpeHistory
            {
                EntityId = entityId,
                EntityType = (int)PPEEntityType.PpeComment,
                Comments = comments,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                CreatedOn = now,
                ModifiedOn = now,
                Status = (int)RecordStatus.Active
            };
        }

        /// <summary>
        /// Saves the request's files under the PPE attachments folder and records them against the issue or item.
        /// </summary>
        private BaseResponse SaveUploadedFiles(int entityId, PPEEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var files = HttpContext.Current.Request.Files;
                var attachments = new List<Attachment>();
                // Every file is converted before anything is saved, so one invalid file rejects
                // the whole upload and writes nothing.
                for (int i = 0; i < files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(files[i]);
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    attachments.Add(attachment);
                }
                if (!attachments.Any())
                {
                    response.Message = "No attachment found in the request.";
                    return response;
                }

                // Files are written to this folder as the rows below are built (ToList runs
                // SaveAttachment), and the rows are inserted only afterwards.
                string folder = ConfigurationManager.AppSettings["PPE_ATTACHMENTS_FOLDER"];
                var now = DateTime.UtcNow;
                var rows = attachments.Select(a => new PPEIssueAttachmentDBO
                {
                    EntityType = entityType,
                    EntityId = entityId,
                    AttachmentType = a.AttachmentType.ToString(),
                    FilePath = AttachmentsHelper.SaveAttachment(a, folder),
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = now,
                    ModifiedOn = now,
                    Status = RecordStatus.Active
                }).ToList();
                _repo.InsertAttachmentToPPEIssue(rows);

                response.Status = ResponseStatus.Success;
                // The message counts stored files: one file gives "Uploaded 1 Attachment." and two
                // give "Uploaded 2 Attachments.".
                response.Message = $"Uploaded {rows.Count} Attachment{(rows.Count == 1 ? "" : "s")}.";
                // The response lists the stored paths in upload order, as returned by
                // SaveAttachment.
                response.Data = rows.Select(r => r.FilePath).ToList();
            }
            catch (Exception ex)
            {
                SetError(response, ex, nameof(SaveUploadedFiles));
            }
            return response;
        }

        /// <summary>
        /// The full exception is only logged. The caller gets the Error status and a generic
        /// message, which keeps exceptions apart from the Fail status used for rejected input.
        /// </summary>
        private void SetError(BaseResponse response, Exception ex, string method)
        {
            LogError(ex, null, method);
            response.Status = ResponseStatus.Error;
            response.Message = "An unexpected error occurred.";
        }
    }
}

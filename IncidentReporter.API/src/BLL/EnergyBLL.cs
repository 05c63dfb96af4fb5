/*
 * Business logic for energy types and ESG purchases, all scoped to an organisation. Energy types
 * are named categories with a JSON configuration, mapped to sites. ESG purchases are records moved
 * through a workflow, with assignees, checks and a history of comments. Most public methods first
 * confirm the organisation exists, then validate through repositories and private checks, and
 * report outcomes in a BaseResponse carrying a status, message and HTTP code rather than throwing.
 * The write methods open the instance's single connection just before a MySQL transaction and
 * close it in a finally block, and write audit entries only after commit. Purchase creation and
 * update also ask a workflow handler for the initial state or a transition, and new purchases get
 * a UID built from organisation preferences plus the next free five-digit serial.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.BLL
{
    public class EnergyBLL : BaseBLL
    {
        /// <summary>
        /// Repository for energy types, site mappings, purchases, checks, assignees and history; it
        /// is built on _conn, so its calls share that connection and any transaction the methods
        /// open on it.
        /// </summary>
        private EnergyRepo _repo;
        /// <summary>
        /// Identity of the caller; its CurentUserId stamps the created and modified fields, audit
        /// entries and history rows.
        /// </summary>
        private RequestParams _currentUserDetails;
        /// <summary>
        /// Connection shared by the repositories created in the methods; write methods open it
        /// explicitly right before BeginTransaction and close it in their finally block.
        /// </summary>
        private MySqlConnection _conn;
        private readonly AuditLogHelper _auditLogHelper;
        NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept so CreateEsgPurchaseAsync can build its UsersRepo from the string instead of the
        /// shared connection.
        /// </summary>
        string _connectionString = string.Empty;

        /// <summary>
        /// Constructor for callers with a known identity; every method that reads CurentUserId
        /// depends on it, including all writes, GetAllEnergyTypes and the audit logging.
        /// </summary>
        public EnergyBLL(string connectionString, RequestParams currentUserDetails) 
        { 
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new EnergyRepo(_conn);
            _currentUserDetails = currentUserDetails;
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// Leaves _currentUserDetails null, so an instance built this way can only run paths that
        /// never read the current user id, such as GetEnergyTypeById, GetEnergyHistory, the UID
        /// generator and the ESG purchase reads.
        /// </summary>
        public EnergyBLL(string connectionString)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new EnergyRepo(_conn);
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// Creates an energy type and its site mappings in one transaction, then writes a Created
        /// audit entry. Checks run in this order: organisation exists (404), name not blank, sites
        /// belong to the organisation and the name is unused (400 with the validator's message), at
        /// least one site id, then the configuration's JSON structure. If an insert reports
        /// failure, the status stays Fail with no HTTP code; an exception gives Error.
        /// </summary>
        public async Task<BaseResponse> CreateEnergyType(int orgId, CreateEnergyTypeRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                string categoryName = request.TypeName;
                List<int> siteIds = request.SiteIds;
                // The request configuration becomes a JToken so it can be serialized compactly; a
                // null configuration turns into the text "{}" below rather than a null column.
                JToken configJson = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Energy type name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                string configData;
                // Runs before the empty-site check. A null or empty SiteIds passes it, because All
                // over an empty list is true, and is rejected by the next check instead. On
                // failure, configData holds the message, not configuration.
                if (!IsValidEnergyTypeInput(orgId, request, out configData))
                {
                    response.Message = configData;
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }


                // Compact single-line JSON; a configuration with one key a set to 1 becomes
                // {"a":1}. The same text is validated, stored through updatedJson and parsed for
                // the audit entry.
                var configJsonWithArray = configJson != null ? configJson.ToString(Formatting.None) : "{}";
                var validationResponse = JsonSanitizationHelper.ValidateJsonStructure(configJsonWithArray, isSetupJson: true);
                if (validationResponse.Status != ResponseStatus.Success)
                {
                    // Returned unchanged, so the caller sees the helper's own status and message.
                    return validationResponse;
                }


                var updatedJson = configJson != null ? configJson.ToString(Formatting.None) : "{}";

                // CategoryName takes TypeName exactly as sent, while the duplicate check looked
                // the name up trimmed.
                var energyType = new EsgMaterialType
                {
                    OrganisationId = orgId,
                    CategoryName = request.TypeName,
                    ConfigurationJson = updatedJson,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                };

                // Derived from the name: "Natural Gas Supply" gives "NGS" and "Grid Power" gives
                // "GPP"; see GenerateEnergyShortCode.
                energyType.ShortCode = GenerateEnergyShortCode(energyType.CategoryName);

                // Opened only here for the transaction; the finally block closes it on every exit,
                // including the early returns inside the using block.
                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    // A non-positive id counts as a failed insert and rolls back before any
                    // mapping is written.
                    var typeId = _repo.InsertEnergyType(energyType, transaction);
                    if (typeId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Energy type creation failed";
                        return response;
                    }

                    // One active mapping row per requested site id; duplicate ids in the request
                    // produce duplicate rows, since nothing here removes them.
                    var siteMappings = request.SiteIds.Select(siteId => new EnergySiteTypeDBO
                    {
                        TypeId = typeId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                    var mappingSuccess = _repo.InsertEnergySiteMappings(siteMappings, transaction);

                    if (!mappingSuccess)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred.";
                        return response;
                    }
                    
                    // Commit comes before the audit lookups, so the audit entry describes rows
                    // that are already saved.
                    transaction.Commit();

                    JObject configObj = null;
                    // Guards the parse; when no configuration was sent the text is "{}", which
                    // parses to an empty object.
                    if (!string.IsNullOrWhiteSpace(configJsonWithArray) && configJsonWithArray != "null")
                    {
                        configObj = JObject.Parse(configJsonWithArray);
                    }

                    // Module id, user name and site names are looked up only to fill the audit
                    // request; the site names replace ids so the log shows readable values.
                    var entityModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Esg");
                    var changedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                    var siteNames = _repo.GetSiteNames(orgId, request.SiteIds);

                    var logRequest = new LogGenericAuditRequest
                    {
                        ModuleId = entityModuleId, 
                        EntityId = typeId, 
                        EntityTypeEnum = AuditLogEntityType.EnergyType,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = new AuditLogEnergyTypeDTO
                        {
                            CategoryName = energyType.CategoryName,
                            Sites = siteNames,
                            Config = configObj
                        },
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };

                    await new AuditLogHelper().LogGenericAuditAsync(logRequest);

                    // ----- SUCCESS RESPONSE ------
                    response.Status = ResponseStatus.Success;
                    response.Message = "Energy type created successfully.";
                    // Data carries only the new id, for example { typeId = 42 }.
                    response.Data = new
                    {
                        typeId
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reduced to a generic message; leaving the using block
                // disposes a transaction that was never committed.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateEnergyType");
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Replaces an energy type's name, its configuration and, when given, its short code. It
        /// swaps the whole set of site mappings for the requested ones inside one transaction.
        /// Checks run in this order: organisation and type existence (404), blank name, site
        /// ownership and name clash, empty site list (400), then JSON structure. Old and new audit
        /// snapshots are built before the entity changes and are logged as an Updated entry after
        /// commit.
        /// </summary>
        public async Task<BaseResponse> UpdateEnergyType(int orgId, int typeId, UpdateEnergyTypeRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var existing = await _repo.GetEnergyTypeById(orgId, typeId);
                if (existing == null)
                {
                    response.Message = "Energy type not found by ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                string categoryName = request.TypeName;
                List<int> siteIds = request.SiteIds;
                JToken configJson = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Energy type name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                string configData;
                // The name clash check ignores a match on the same typeId, so saving a type under
                // its current name passes.
                if (!IsValidEnergyTypeUpdate(orgId, typeId, request.TypeName, request.SiteIds, out configData))
                {
                    response.HttpStatusCode = 400;
                    response.Message = configData;
                    return response;
                }

                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                string configJsonText = configJson != null ? configJson.ToString(Formatting.None) : "{}";

                var validationResponse = JsonSanitizationHelper.ValidateJsonStructure(configJsonText, isSetupJson: true);
                if (validationResponse.Status != ResponseStatus.Success)
                {
                    return validationResponse;
                }

                // The old mappings are read before the transaction deletes them; this is the only
                // point where they can be captured for the audit entry.
                var oldMappings = await _repo.GetSitesByEnergyTypeId(typeId);
                var oldSiteIds = oldMappings.Select(s => s.SiteId).ToList();
                var oldSiteNames = _repo.GetSiteNames(orgId, oldSiteIds);
                var newSiteNames = _repo.GetSiteNames(orgId, siteIds);

                JObject oldConfigObj = null;
                JObject newConfigObj = null;

                // A stored configuration that is blank or the literal text null leaves the old
                // config null in the audit entry.
                if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) && existing.ConfigurationJson != "null")
                {
                    oldConfigObj = JObject.Parse(existing.ConfigurationJson);
                }
                if (!string.IsNullOrWhiteSpace(configJsonText) && configJsonText != "null")
                {
                    newConfigObj = JObject.Parse(configJsonText);
                }

                // Snapshot taken before existing is changed below; building it after those
                // assignments would log the new values as the old ones.
                var oldValue = new AuditLogEnergyTypeDTO
                {
                    CategoryName = existing.CategoryName,
                    Sites = oldSiteNames,
                    Config = oldConfigObj
                };
                
                var newValue = new AuditLogEnergyTypeDTO
                {
                    CategoryName = categoryName,
                    Sites = newSiteNames,
                    Config = newConfigObj
                };

                existing.CategoryName = categoryName;
                existing.ConfigurationJson = configJsonText;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;

                // A blank ShortCode keeps the stored code; renaming the type does not regenerate
                // it.
                if (!string.IsNullOrWhiteSpace(request.ShortCode))
                {
                    existing.ShortCode = request.ShortCode.Trim();
                }

                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    var result = _repo.UpdateEnergyType(existing, transaction);
                    if (!result)
                    {
                        transaction.Rollback();
                        response.Message = "Energy type update failed.";
                        return response;
                    }

                    // Mappings are replaced wholesale: every row for the type is deleted, then the
                    // requested ones are inserted, so a site dropped from the list loses its
                    // mapping.
                    var deleted = _repo.DeleteEnergySiteMappings(typeId, transaction);
                    if (!deleted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to remove existing site mappings.";
                        return response;
                    }

                    // One timestamp and one user id are shared by every new mapping row.
                    var now = DateTime.UtcNow;
                    var userId = _currentUserDetails.CurentUserId;

                    var newMappings = siteIds.Select(siteId => new EnergySiteTypeDBO
                    {
                        TypeId = typeId,
                        SiteId = siteId,
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                    var inserted = _repo.InsertEnergySiteMappings(newMappings, transaction);
                    if (!inserted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to insert site mappings.";
                        return response;
                    }
                    // Success is set right after commit; the audit lookups and the log call that
                    // follow still run inside the try.
                    transaction.Commit();
                    response.Status = ResponseStatus.Success;
                    response.Message = "Energy type updated successfully.";
                    response.Data = new { typeId };

                    var entityModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Esg");
                    var changedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);

                    var logRequest = new LogGenericAuditRequest
                    {
                        ModuleId = entityModuleId, 
                        EntityId = typeId, 
                        EntityTypeEnum = AuditLogEntityType.EnergyType,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = oldValue,
                        NewValue = newValue,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };

                    await new AuditLogHelper().LogGenericAuditAsync(logRequest);
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateEnergyType");
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Checks that every requested site id is among the organisation's sites and that no type
        /// in the organisation already uses the trimmed name. A null SiteIds skips the site check.
        /// Returns false with the reason in message; message is empty on success.
        /// </summary>
        private bool IsValidEnergyTypeInput(int orgId, CreateEnergyTypeRequestDTO request, out string message)
        {
            message = string.Empty;
            var siteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            // With organisation sites {1,2,3}, a request for {2,5} fails because 5 is missing,
            // while {} passes.
            if (request.SiteIds != null && !request.SiteIds.All(id => siteIds.Contains(id)))
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }

            var existingTypeId = _repo.GetEnergyTypeIdByOrgIdAndName(orgId, request.TypeName?.Trim());
            if (existingTypeId != null)
            {
                message = "Energy type with this name already exists.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one type with its parsed configuration and its mapped site ids. It never opens
        /// the connection itself, and on an exception the response message is the exception's own
        /// text.
        /// </summary>
        public async Task<BaseResponse> GetEnergyTypeById(int orgId, int typeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var type = await _repo.GetEnergyTypeById(orgId, typeId);
                if (type == null)
                {
                    response.Message = "Energy type not found by ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                JObject config = null;
                // Handles a configuration stored either as an object or as a JSON string that
                // holds an object; the string form is parsed a second time. Stored text
                // "{\"a\":1}", with outer quotes, first yields a string token and then the object
                // with a = 1. A stored array fails the cast and ends in the catch.
                if (!string.IsNullOrWhiteSpace(type.ConfigurationJson) && type.ConfigurationJson != "null")
                {
                    var parsed = JToken.Parse(type.ConfigurationJson);
                    config = parsed.Type == JTokenType.String ? JObject.Parse(parsed.ToString()) : (JObject)parsed;
                }

                var sites = await _repo.GetSitesByEnergyTypeId(typeId);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    EnergyType = new
                    {
                        Id = type.Id,
                        CategoryName = type.CategoryName,
                        OrganisationId = type.OrganisationId,
                        CreatedOn = type.CreatedOn,
                        CreatedBy = type.CreatedBy,
                        ModifiedOn = type.ModifiedOn,
                        ModifiedBy = type.ModifiedBy,
                        Status = type.Status,
                        ShortCode = type.ShortCode,
                        Configuration = config,
                        SiteIds = sites.Select(s => s.SiteId).ToList()
                    }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetEnergyTypeById");
            }

            return response;
        }

        /// <summary>
        /// Lists energy types with paging. When the filter names no site, it is filled with the
        /// sites the current user can access, which limits the listing to them; the filter is
        /// changed in place. A null filter throws inside the try and returns the generic error.
        /// PageNumber and PageSize are echoed from the filter as given.
        /// </summary>
        public async Task<BaseResponse> GetAllEnergyTypes(int orgId, EnergyTypeFilterDTO filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
               
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn)
                                    .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var result = await _repo.GetAllEnergyTypes(orgId, filter);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    result.Categories,
                    result.TotalCount,
                    PageNumber = filter.PageNumber, 
                    PageSize = filter.PageSize
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllEnergyTypes");
            }

            return response;
        }

        /// <summary>
        /// Builds a code of up to three letters from the upper-cased first letter of each of the
        /// first three space-separated words, then pads a short result with its last letter. "Grid
        /// Power" gives "GP" then "GPP", "diesel" gives "DDD", and "a b c d" gives "ABC". Blank
        /// input returns an empty string. Only spaces split words, so tabs or hyphens keep parts
        /// together.
        /// </summary>
        private string GenerateEnergyShortCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var sb = new StringBuilder();

            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                sb.Append(char.ToUpperInvariant(words[i][0]));
            }

            // The length > 0 guard stops the padding loop from indexing into an empty builder.
            while (sb.Length < 3 && sb.Length > 0)
            {
                sb.Append(sb[sb.Length - 1]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs the same checks as IsValidEnergyTypeInput on separate arguments, but allows the
        /// name to belong to typeId itself. Renaming type 7 to its own name finds id 7 and passes;
        /// finding id 9 fails.
        /// </summary>
        private bool IsValidEnergyTypeUpdate(int orgId, int typeId, string newName, List<int> siteIds, out string message)
        {
            message = string.Empty;

            var validSiteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            if (siteIds != null && !siteIds.All(id => validSiteIds.Contains(id)))
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }

            var existingId = _repo.GetEnergyTypeIdByOrgIdAndName(orgId, newName?.Trim());
            if (existingId != null && existingId != typeId)
            {
                message = "Energy type with this name already exists.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the generic audit log and, when the helper produces a readable comment, also
        /// stores that comment as the purchase's history (it is called for purchases only).
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            int userId = _currentUserDetails.CurentUserId;
            // The user name is looked up on each call so the audit helper receives both id and
            // name.
            var userName = new UsersRepo(_conn).GetUserNameById(userId);
            var user = new AuditLogUser(userId, userName);
            var auditHelper = new AuditLogHelper();
            var result = await auditHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);
            var generatedComment = auditHelper.GenerateAuditComment(result);

            // A history row is written only when the helper produced a non-blank comment from the
            // audit result.
            if (!string.IsNullOrWhiteSpace(generatedComment))
            {
                var history = new EnergyHistoryDBO
                {
                    EntityId = entityId,
                    Comments = generatedComment,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active,
                    EntityType = (int)EnergyCommentEntityType.EsgPurchase
                };

                // Called with no transaction argument and after the callers have committed; an
                // exception here reaches the caller's catch.
                _repo.InsertEnergyHistory(history);
            }
        }

        /// <summary>
        /// Returns history for an energy type or an ESG purchase identified by typeId.
        /// ApplyPagination changes the filter before the repository query. The repository result is
        /// placed under History.TotalCount next to the id.
        /// </summary>
        public async Task<BaseResponse> GetEnergyHistory(
    int orgId,
    int typeId,
    EnergyHistoryFilterDTO filter,
    EnergyCommentEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The existence check matches entityType: for EsgPurchase, typeId is a purchase
                // id. Any other value skips the check entirely.
                if (entityType == EnergyCommentEntityType.EnergyType)
                {
                    var type = await _repo.GetEnergyTypeById(orgId, typeId);
                    if (type == null)
                    {
                        response.Message = "Energy type not found by ID.";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }
                else if (entityType == EnergyCommentEntityType.EsgPurchase)
                {
                    var record = await _repo.GetEsgPurchaseByIdAsync(typeId, orgId);
                    if (record == null)
                    {
                        response.Message = "No Esg Purchase found for the given Id.";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }

                ApplyPagination(filter);
                var history = _repo.GetEnergyHistory(filter, typeId, entityType);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Id = typeId,
                    History = new
                    {
                        TotalCount = history,
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEnergyHistory");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Caps PageLimit at the MAX_PAGE_LIMIT app setting and turns PageNumber from a 1-based
        /// page into a row offset. With a setting of 50, PageLimit 100 and PageNumber 3, the result
        /// is PageLimit 50 and offset (3-1)*50 = 100. It must run only once per filter, since a
        /// second call would treat the offset as a page number. A missing setting makes
        /// Convert.ToInt32 return 0, capping any positive limit to 0.
        /// </summary>
        private static void ApplyPagination(EnergyHistoryFilterDTO filter)
        {
            var maxLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
            filter.PageLimit = filter.PageLimit > maxLimit ? maxLimit : filter.PageLimit;
            filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;
        }

        /// <summary>
        /// Creates an ESG purchase. It validates the request, asks the workflow handler for the
        /// initial state named by StartTrigger, and generates a UID. It then inserts the purchase,
        /// its assignees and its checks in one transaction, and logs a Created audit entry plus a
        /// history comment. Every validation failure is returned as 400, even the 404 the validator
        /// sets for an unknown material type. Exceptions roll back a started transaction and return
        /// the exception message.
        /// </summary>
        public async Task<BaseResponse> CreateEsgPurchaseAsync(int orgId,CreateEsgPurchaseDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                //Basic validation
                response = await ValidateEsgPurchaseCreateRequestAsync(orgId, request).ConfigureAwait(false);

                if (response.Status == ResponseStatus.Error)
                {
                    response.HttpStatusCode = 400;
                    return response;
                }

                //Resolve site
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId.Value);

                //Build UID
                var prefixData = new EsgPurchaseShortCodesDTO
                {
                    SiteShortCode = site.SiteShortCode,
                    OrganisationShortCode = org.OrganisationShortCode
                };

                var entityModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Esg");
                // Checked after validation and without an HTTP code, so this failure carries
                // status Error only.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var userRepo = new UsersRepo(_connectionString);
                // Only role rows that have a MimetoRoleId are passed to the workflow as the user's
                // roles.
                var mimetoRoleIds = userRepo.GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(r => r.MimetoRoleId != null).Select(r => r.MimetoRoleId.Value).ToList();

                // Workflow initialization
                var workflowHandler = new EntityStateWorkflowHandler();
                // Runs before the transaction. On success its StateName becomes the new purchase's
                // State; on failure the handler's error message is returned before anything is
                // written.
                var entityInitResult = await workflowHandler.InitializeWorkflowStateAsync(orgId, entityModuleId, 
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = null,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = mimetoRoleIds
                        }}).ConfigureAwait(false);

                if (!entityInitResult.IsSuccess)
                {
                    response.Message = entityInitResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Generate Uid
                var generatedUid = await GenerateEsgPurchaseUidAsync(orgId, prefixData).ConfigureAwait(false);

                // Begin transaction
                _conn.Open();
                // Kept in the outer variable so the catch can roll it back.
                transaction = _conn.BeginTransaction();

                // Insert Esg Purchase
                var esgPurchase = new EsgPurchasesDBO
                {
                    Uid = generatedUid,
                    OrganisationId = orgId,
                    LocationId = request.SiteId ?? 0,
                    MaterialType = request.MaterialTypeId ?? 0,
                    ObtainedFrom = string.IsNullOrWhiteSpace(request.ObtainedFrom) ? "" : request.ObtainedFrom,
                    PurchaseDate = request.PurchaseDate ?? DateTime.UtcNow,
                    PurchaseMonth = request.PurchaseMonth ?? DateTime.UtcNow.Month,
                    PurchaseYear = request.PurchaseYear ?? DateTime.UtcNow.Year,
                    UnitPurchased = request.UnitPurchased ?? 0,
                    TotalGhGEmission = request.TotalGhGEmission ?? 0,
                    State = entityInitResult.StateName,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                // Assigneess, checks, the audit lookup and the response all need this id, so it is
                // stored on the entity.
                esgPurchase.Id = await _repo.InsertEsgPurchaseAsync(esgPurchase, transaction).ConfigureAwait(false);

                // Insert Esg Purchase Assignees
                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    // One active assignee row per id in AssignedTo, all pointing at the new
                    // purchase.
                    var assigneeList = new List<EsgPurchaseAssigneeDBO>();
                    foreach (var assigneeId in request.AssignedTo)
                    {
                        assigneeList.Add(new EsgPurchaseAssigneeDBO
                        {
                            EsgPurchaseId = esgPurchase.Id,
                            AssignedTo = assigneeId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        });
                    }

                    var assigneeInsertResult = await _repo.InsertEsgPurchaseAssigneesAsync(assigneeList, transaction).ConfigureAwait(false);
                }

                int userId = _currentUserDetails.CurentUserId;

                //Insert Esg Checks
                if (request.EsgChecks != null)
                {
                    // The whole EsgChecks value is serialized into one JSON column on a single
                    // row.
                    var check = new EsgCheckDBO
                    {
                        EsgPurchaseId = esgPurchase.Id,
                        Checks = JsonConvert.SerializeObject(request.EsgChecks),
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active,
                    };

                    await _repo.InsertEsgChecks(check, transaction);
                }

                transaction.Commit();

                // Audit
                var createdAuditDetails = await _repo.GetAuditLogEsgPurchaseDetailsAsync(esgPurchase.Id, orgId).ConfigureAwait(false);
                // The purchase date from the audit query is parsed, shifted to the organisation's
                // time zone and formatted as day, abbreviated month and year with 12-hour time and
                // AM/PM.
                var purchaseDate = DateTime.Parse(createdAuditDetails.PurchaseDate);
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                purchaseDate = TimeConverter.LocalTime(purchaseDate, timeZone);
                createdAuditDetails.PurchaseDate = purchaseDate.ToString("dd-MMM-yyyy hh:mm:ss tt");

                // An empty assignee value is logged as the text "null", so the audit value is
                // never empty.
                if (string.IsNullOrEmpty(createdAuditDetails.AssignedTo))
                {
                    createdAuditDetails.AssignedTo = "null";
                }

                // Writes the audit entry and, when the helper yields a comment, a history row;
                // both happen after commit.
                await LogAuditAsync(
                    esgPurchase.Id,
                    AuditLogEntityType.EsgPurchase,
                    AuditLogChangeType.Created,
                    null,
                    createdAuditDetails);

                response.Status = ResponseStatus.Success;
                response.Message = "Esg Purchase Created Successfully.";
                // Data is the inserted entity, including the generated Uid and Id.
                response.Data = esgPurchase;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "CreateEsgPurchaseAsync");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Checks, in order, that a material type id is given and exists, then that a site id is
        /// given and belongs to the organisation. Each failure returns status Error; a missing site
        /// sets no HTTP code here. Success returns a new Success response.
        /// </summary>
        private async Task<BaseResponse> ValidateEsgPurchaseCreateRequestAsync(int orgId, CreateEsgPurchaseDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            //MaterialTypeId
            if (!request.MaterialTypeId.HasValue)
            {
                response.Message = "Esg MaterialTypeId is Required.";
                response.HttpStatusCode = 400;
                response.Status = ResponseStatus.Error;
                return response;
            }

            var materialType = await _repo.GetEsgMaterialTypeByIdAsync(request.MaterialTypeId.Value).ConfigureAwait(false);
            if (materialType == null)
            {
                response.Message = "No Esg MaterialType found for the given Id.";
                response.HttpStatusCode = 404;
                response.Status = ResponseStatus.Error;
                return response;
            }

            //SiteId
            if (!request.SiteId.HasValue)
            {
                response.Message = "SiteId is Required";
                response.HttpStatusCode = 400;
                response.Status = ResponseStatus.Error;
                return response;
            }

            var siteFromRepo = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId.Value);

            if (siteFromRepo == null)
            {
                response.Message = "No Site found for the given Id";
                response.Status = ResponseStatus.Error;
                return response;
            }

            return new BaseResponse(ResponseStatus.Success);
        }

        /// <summary>
        /// Builds the next UID from the organisation's PageFlags preference. The attributes are
        /// joined with the configured separator, "/" by default, into a prefix. The serial is one
        /// more than the highest numeric suffix among existing UIDs with that prefix, padded to
        /// five digits. With attributes OrganisationShortCode, SiteShortCode and
        /// FiveDigitSerialNumber, codes ORG and S1, and existing ORG/S1/00007 and ORG/S1/00012, the
        /// result is ORG/S1/00013.
        /// </summary>
        public async Task<string> GenerateEsgPurchaseUidAsync(int orgId, EsgPurchaseShortCodesDTO shortCodes)
        {
            var orgPrefrence = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // PageFlags is a JSON array of objects; Newtonsoft returns nested objects inside
            // object-typed values as JObject, which the cast below expects.
            var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPrefrence.PageFlags);

            var esgPurchaseUidEntry = pageFlagsList.FirstOrDefault(p => p.ContainsKey("EsgPurchaseUIDFormatOptions"));
            if (esgPurchaseUidEntry == null)
            {
                throw new InvalidOperationException("Esg Purchase UID format options not found.");
            }

            // A value that is not a JSON object becomes null here and leads to the configuration
            // exception.
            var esgPurchaseUidFormatOptions = esgPurchaseUidEntry["EsgPurchaseUIDFormatOptions"] as JObject;
            var esgPurchaseUidObj = esgPurchaseUidFormatOptions?.ToObject<EsgPurchaseUIDFormatOptions>();

            if (esgPurchaseUidObj == null || esgPurchaseUidObj.Attributes == null || !esgPurchaseUidObj.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Esg Purchase UID format configuration.");
            }

            var separator = esgPurchaseUidObj.Separator ?? "/";
            var optionalAttributes = esgPurchaseUidObj.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attribute in esgPurchaseUidObj.Attributes)
            {
                // SiteShortCode is dropped only when it is listed as optional and is empty;
                // otherwise an empty site code still adds an empty segment, as in ORG//00001.
                if (optionalAttributes.Contains(attribute) &&
                    attribute == "SiteShortCode" &&
                    string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // Adds nothing here; the serial is always appended last, wherever this
                    // attribute sits in the list.
                    case "FiveDigitSerialNumber":
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "CurrentYear":
                        // Last two digits of the UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "ES_SSC":
                        // Adds the fixed text ES.
                        parts.Add("ES");
                        break;

                    default:
                        // Any attribute name not handled above makes the whole generation fail.
                        throw new InvalidOperationException($"Unknown Esg Purchase UID attribute: {attribute}.");
                }
            }

            var basePrefix = string.Join(separator, parts);

            var existingUids = await _repo.GetExistingEsgPurchasesUids(orgId);

            var usedSerials = new List<int>();
            foreach (var uid in existingUids)
            {
                int serial;
                // Only UIDs of the form prefix, separator, digits count. With prefix ORG/S1,
                // ORG/S1/00007 gives 7, while ORG/S1/A7, ORG/S2/00009 and ORG/S1/00007/1 are
                // ignored.
                if (uid.StartsWith(basePrefix + separator) &&
                    int.TryParse(uid.Substring(basePrefix.Length + separator.Length), out serial))
                {
                    usedSerials.Add(serial);
                }
            }

            var start = 1;
            // With no matching UID the serial starts at 1, giving 00001; above 99999, D5 prints
            // every digit, as in 100000.
            var nextSerial = usedSerials.Any() ? usedSerials.Max() + 1 : start;

            parts.Add(nextSerial.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Loads one purchase with its assignees and attachments. When a checks row exists, the raw
        /// Checks text is replaced with a parsed EsgChecks token so the response holds structured
        /// data. Checks is then cleared so the same data is not returned twice. Exceptions return
        /// their own message.
        /// </summary>
        public async Task<BaseResponse> GetEsgPurchaseDetailsAsync(int orgId, int esgPurchaseId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
               
                var esgPurchase = await _repo.GetEsgPurchaseDetailsAsync(esgPurchaseId, orgId).ConfigureAwait(false);

                if (esgPurchase == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Esg Purchase found for the given Id.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                esgPurchase.AssignedTo = await _repo.GetEsgPurchaseAssigneesAsync(esgPurchaseId, orgId).ConfigureAwait(false);
                esgPurchase.Attachments = await _repo.GetEsgPurchaseAttachmentsAsync(esgPurchaseId, EntityType.EsgPurchase).ConfigureAwait(false);
                if (esgPurchase.Checks != null)
                {
                    esgPurchase.EsgChecks = JsonConvert.DeserializeObject<JToken>(esgPurchase.Checks ?? "[]");
                    esgPurchase.Checks = null;
                }

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    EsgPurchase = esgPurchase
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetEsgPurchaseDetailsAsync");
            }

            return response;
        }

        /// <summary>
        /// Updates an ESG purchase. It first runs the workflow transition named by Trigger. Inside
        /// one transaction it then overwrites the provided fields, replaces checks and assignees,
        /// and adds the comment to history. After commit it logs an Updated audit entry comparing
        /// snapshots read before and after the change. The response carries NextUiScreen from the
        /// transition.
        /// </summary>
        public async Task<BaseResponse> UpdateEsgPurchaseAsync(int orgId, int esgPurchaseId, UpdateEsgPurchaseDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var esgPurchase = await _repo.GetEsgPurchaseByIdAsync(esgPurchaseId, orgId).ConfigureAwait(false);
                if (esgPurchase == null)
                {
                    response.Message = "No Esg Purchase found for the given Id.";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The before snapshot is read before anything changes so it can be compared with
                // the one read after commit.
                var existingEsgAuditDetails = await _repo.GetAuditLogEsgPurchaseDetailsAsync(esgPurchaseId, orgId).ConfigureAwait(false);
                // The validation result replaces response, and its own HTTP codes, 400 or 404, are
                // returned as they are.
                response = await ValidateEsgPurchaseUpdateRequestAsync(orgId, request).ConfigureAwait(false);

                if (response.Status == ResponseStatus.Error)
                {
                    return response;
                }

                var nextAction = string.Empty;

                var entityModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Esg");
                var workflowHandler = new EntityStateWorkflowHandler();
                var userRepo = new UsersRepo(_conn);
                var mimetoRoleIds = userRepo.GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(r => r.MimetoRoleId != null).Select(r => r.MimetoRoleId.Value).ToList();
             
                // The transition is evaluated against the stored state, the caller's roles and the
                // purchase's creator. The same response object is passed in, and on failure it is
                // returned without further changes here.
                var transitionResult = await workflowHandler.ExecuteWorkflowTransitionAsync(
                  orgId,
                  entityModuleId,
                  esgPurchase.Id,
                  esgPurchase.State,
                  _currentUserDetails.CurentUserId,
                  mimetoRoleIds,
                  esgPurchase.CreatedBy,
                  request.Trigger,
                  request.Comments,
                  response,
                  null,
                  null,
                  null,
                  null
              ).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // A transition can succeed without changing state; State is overwritten below only
                // when IsEntityStateChanged is true.
                bool isStateTransitioned = transitionResult.IsEntityStateChanged;
                var newState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                nextAction = transitionResult.NextUiScreen;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                int userId = _currentUserDetails.CurentUserId;

                // Null request fields keep the stored values. ObtainedFrom also keeps its stored
                // value when blank, so this path cannot clear it.
                esgPurchase.LocationId = request.SiteId ?? esgPurchase.LocationId;
                esgPurchase.MaterialType = request.MaterialTypeId ?? esgPurchase.MaterialType;
                esgPurchase.ObtainedFrom = string.IsNullOrWhiteSpace(request.ObtainedFrom) ? esgPurchase.ObtainedFrom : request.ObtainedFrom;
                esgPurchase.PurchaseDate = request.PurchaseDate ?? esgPurchase.PurchaseDate;
                esgPurchase.PurchaseMonth = request.PurchaseMonth ?? esgPurchase.PurchaseMonth;
                esgPurchase.PurchaseYear = request.PurchaseYear ?? esgPurchase.PurchaseYear;
                esgPurchase.UnitPurchased = request.UnitPurchased ?? esgPurchase.UnitPurchased;
                esgPurchase.TotalGhGEmission = request.TotalGhGEmission ?? esgPurchase.TotalGhGEmission;
                esgPurchase.ModifiedBy = _currentUserDetails.CurentUserId;
                esgPurchase.ModifiedOn = DateTime.UtcNow;

                if (isStateTransitioned)
                {
                    esgPurchase.State = newState;
                }

                var result = await _repo.UpdateEsgPurchaseByIdAsync(orgId, esgPurchaseId, esgPurchase, transaction).ConfigureAwait(false);
                if (!result)
                {
                    transaction.Rollback();
                    response.Message = "Failed to Update Esg Purchase.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Every existing check for the purchase is soft-deleted, and a new row is inserted
                // only when EsgChecks is given. A null EsgChecks therefore leaves the purchase
                // with no active checks.
                var marketBasedCount = await _repo.SoftDeleteChecksByEsgId(esgPurchaseId, userId, transaction);

                if (request.EsgChecks != null)
                {
                    var check = new EsgCheckDBO
                    {
                        EsgPurchaseId = esgPurchase.Id,
                        Checks = JsonConvert.SerializeObject(request.EsgChecks),
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active,
                    };
                    await _repo.InsertEsgChecks(check, transaction);
                }

                // Assignees are replaced the same way: all are deleted, then the requested ones
                // are inserted, so a null or empty AssignedTo clears them.
                await _repo.DeleteEsgPurchaseAssigneesAsync(
                  esgPurchaseId, orgId, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);

                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    var assigneeList = new List<EsgPurchaseAssigneeDBO>();
                    foreach (var assigneeId in request.AssignedTo)
                    {
                        assigneeList.Add(new EsgPurchaseAssigneeDBO
                        {
                            EsgPurchaseId = esgPurchase.Id,
                            AssignedTo = assigneeId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        });
                    }

                    var assigneeInsertResult = await _repo.InsertEsgPurchaseAssigneesAsync(assigneeList, transaction).ConfigureAwait(false);

                }

                // The comment is stored as an EsgPurchase history row. InsertEnergyHistory takes
                // no transaction argument, unlike the other writes in this block.
                if (request.Comments != null && !string.IsNullOrEmpty(request.Comments))
                {
                    var energyHistory = new EnergyHistoryDBO
                    {
                        EntityId = esgPurchaseId,
                        Comments = request.Comments,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active,
                        EntityType = (int)EnergyCommentEntityType.EsgPurchase,
                    };
                    _repo.InsertEnergyHistory(energyHistory);
                }

                // Commit comes before the after snapshot is read, so that snapshot sees the saved
                // row.
                transaction.Commit();

                var updatedAuditDetails = await _repo.GetAuditLogEsgPurchaseDetailsAsync(esgPurchaseId, orgId).ConfigureAwait(false);

                // The date is converted to local time only when it changed; otherwise both
                // snapshots keep the raw repository text and compare equal in the audit entry.
                if (updatedAuditDetails.PurchaseDate != existingEsgAuditDetails.PurchaseDate)
                {
                    var purchasedate = DateTime.Parse(updatedAuditDetails.PurchaseDate);
                    var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                    purchasedate = TimeConverter.LocalTime(purchasedate, timeZone);
                    updatedAuditDetails.PurchaseDate = purchasedate.ToString("dd-MMM-yyyy hh:mm:ss tt");
                }

                // When assignees went from some to none, the new value becomes the text "null", so
                // the audit shows a change instead of an empty value.
                if (string.IsNullOrEmpty(updatedAuditDetails.AssignedTo) &&
                    !string.IsNullOrEmpty(existingEsgAuditDetails.AssignedTo))
                {
                    updatedAuditDetails.AssignedTo = "null";
                }

                await LogAuditAsync(
                    esgPurchaseId,
                    AuditLogEntityType.EsgPurchase,
                    AuditLogChangeType.Updated,
                    existingEsgAuditDetails,
                    updatedAuditDetails);

                response.Status = ResponseStatus.Success;
                response.Message = "Esg Purchase Successfully Updated.";
                response.Data = esgPurchase;
                // Passes on the screen the workflow transition named, or an empty string if the
                // handler gave none.
                response.NextUiScreen = nextAction;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateEsgPurchaseAsync");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Runs the same checks as the create validator, except that an unknown site also sets HTTP
        /// 404 here.
        /// </summary>
        private async Task<BaseResponse> ValidateEsgPurchaseUpdateRequestAsync(int orgId, UpdateEsgPurchaseDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            if (!request.MaterialTypeId.HasValue)
            {
                response.Message = "Esg MaterialTypeId is Required.";
                response.HttpStatusCode = 400;
                response.Status = ResponseStatus.Error;
                return response;
            }

            var materialType = await _repo.GetEsgMaterialTypeByIdAsync(request.MaterialTypeId.Value).ConfigureAwait(false);
            if (materialType == null)
            {
                response.Message = "No Esg MaterialType found for the given Id.";
                response.HttpStatusCode = 404;
                response.Status = ResponseStatus.Error;
                return response;
            }

            if (!request.SiteId.HasValue)
            {
                response.Message = "SiteId is Required";
                response.HttpStatusCode = 400;
                response.Status = ResponseStatus.Error;
                return response;
            }

            var siteFromRepo = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId.Value);

            if (siteFromRepo == null)
            {
                response.Message = "No Site found for the given Id";
                response.HttpStatusCode = 404;
                response.Status = ResponseStatus.Error;
                return response;
            }

            return new BaseResponse(ResponseStatus.Success);
        }

        /// <summary>
        /// Lists purchases for the organisation; a null filter is rejected with 400, and exceptions
        /// return their own message.
        /// </summary>
        public async Task<BaseResponse> GetAllEsgPurchasesAsync(int orgId, EsgPurchasesFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (filter == null)
                {
                    response.Message = "Filter parameter missing";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Same capping and page-to-offset conversion as ApplyPagination, done inline for
                // this filter type; PageNumber 2 with PageLimit 25 becomes offset 25.
                var maxLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxLimit ? maxLimit : filter.PageLimit;
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                var data = await _repo.GetAllEsgPurchasesAsync(orgId, filter).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetAllEsgPurchasesAsync");
            }

            return response;
        }
    }
}

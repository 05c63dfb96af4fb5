/*
 * Creates, updates, reads and lists health types for an organisation. Each public method returns a
 * BaseResponse that starts as Fail and becomes Success only at the end of its main path. Every
 * method checks its input first and returns early with a message and HTTP code when a check fails;
 * all of them except the dropdown also check that the organisation exists. Writes share one
 * MySqlConnection owned by the instance: it is opened just before a transaction that saves the
 * health type row and its site mappings, committed, and closed in a finally block. After the
 * commit, create and update write an audit record of the new values, and update also records the
 * values read before the change. The listing methods use the current user's accessible sites when
 * no site filter is given.
 */
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BaseResponse = IncidentReporter.API.Models.BaseResponse;

namespace IncidentReporter.API.BLL
{
    public partial class HealthBLL : BaseBLL
    {
        /// <summary>
        /// Built on _conn, so the transactional repository calls use the same connection that
        /// CreateHealthType and UpdateHealthType open and close.
        /// </summary>
        private readonly HealthRepo _repo;
        /// <summary>
        /// CurentUserId from this object fills every CreatedBy and ModifiedBy here and identifies
        /// the user in audit records.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// One connection per instance, passed to every repository created in this class; it is
        /// opened explicitly only inside the create and update methods.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly AuditLogHelper _auditLogHelper;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built from the connection string and caller details rather than from _conn.
        /// </summary>
        private IncidentManagementBLL _incidentManagmentBll;
        private string connectionString;

        /// <summary>
        /// Builds the connection object without opening it, so no database work happens until a
        /// method runs.
        /// </summary>
        public HealthBLL(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new HealthRepo(_conn);
            _auditLogHelper = new AuditLogHelper();
            _incidentManagmentBll = new IncidentManagementBLL(connectionString, currentUserDetails);
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Checks the organisation, the name, that the name is unused, the site list and the
        /// configuration JSON, in that order. It then inserts the health type and one mapping per
        /// site in a single transaction and writes an audit record. On success Data carries the new
        /// Id; failed checks return Fail, and exceptions return Error with the exception text.
        /// </summary>
        public async Task<BaseResponse> CreateHealthType(int orgId, CreateHealthTypeRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Validate org
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                // A missing organisation returns 404 before the request body is examined.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The name is tested for blank before the duplicate lookup, so blank names never
                // reach the repository query.
                var name = request.Name;
                var siteIds = request.SiteIds;
                // Turned into a JToken so it can be written in compact form; a null configuration
                // stays null here and is stored as "{}" below.
                var configJson           = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                // ---------- Validation ----------
                if (string.IsNullOrWhiteSpace(name))
                {
                    response.Message = "Health Type name is required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Check duplicate by name
                int? existingId = _repo.GetHealthTypeIdByOrgId(orgId, name);
                // Any returned id means the name is taken; this branch sets ErrorCode so callers
                // can tell it apart from the 400 validation failures.
                if (existingId.HasValue)
                {
                    response.ErrorCode = ErrorCode.HealthTypeNameExists;
                    response.Message = "A Health Type with the same name already exists";
                    return response;
                }

                // An empty list is rejected as well as null, so every health type is created with
                // at least one site mapping.
                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var configString = configJson != null ? configJson.ToString(Formatting.None) : "{}";
                var jsonValidationResult = JsonSanitizationHelper.ValidateJsonStructure(configString, true);

                // On failure the helper's own response is returned unchanged, with its status and
                // message.
                if (jsonValidationResult.Status != ResponseStatus.Success)
                {
                    return jsonValidationResult;
                }

                // The same compact text as configString; this is the value stored in
                // ConfigurationJson.
                string configJsonString = configJson != null ? configJson.ToString(Formatting.None) : "{}";
                // ---------- Build DBO ----------
                var dbo = new HealthTypeDBO
                {
                    OrganisationId = orgId,
                    HealthTypeName = name,
                    Description = request.Description,
                    ConfigurationJson = configJsonString,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow
                };
                // The short code comes from the name alone; for example, "Blood Pressure Check"
                // gives "BPC".
                dbo.ShortCode = GenerateHealthTypeShortCode(name);
                // ---------- INSERT HEALTH TYPE + SITES (Transaction) ----------
                _conn.Open();
                // Keeps the health type insert and its site mappings together, so a failed mapping
                // insert leaves no health type row without sites.
                using (var transaction = _conn.BeginTransaction())
                {
                    int healthTypeId = _repo.InsertHealthType(dbo, transaction);
                    // A zero or negative id counts as a failed insert.
                    if (healthTypeId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Unable to create the Health Type";
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // One mapping per entry in SiteIds; repeated ids are not removed here, so each
                    // one produces its own mapping.
                    var siteMappings = siteIds.Select(siteId => new HealthTypeSiteDBO
                    {
                        HealthTypeId = healthTypeId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                    if (!_repo.InsertHealthTypeSites(siteMappings, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Unable to create site mappings for the Health Type";
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // Everything below runs after the commit, so an exception from the audit steps
                    // leaves the health type saved while the catch block reports Error.
                    transaction.Commit();

                    JObject configObj = null;

                    // configString is at least "{}", so a missing configuration gives an empty
                    // object here; the "null" test handles a literal JSON null.
                    if (!string.IsNullOrWhiteSpace(configString) && configString != "null")
                    {
                        configObj = JObject.Parse(configString);
                    }

                    // ---------- SUCCESS ----------
                    response.Status = ResponseStatus.Success;
                    response.Message = "Health Type created successfully.";
                    response.Data = new { Id = healthTypeId };
                    
                    // Audit Log.
                  
                    int  moduleId    = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");
                    // GetSiteNames turns the id list into the single string stored as Sites in the
                    // audit value.
                    string sites = _repo.GetSiteNames(orgId, siteIds);
                    
                    string userName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                    
                    // OldValue is null because nothing existed before this creation.
                    AuditLogRecordsDbo healthAuditLog = new AuditLogRecordsDbo
                    {
                        ModuleId          = moduleId,
                        EntityId          = healthTypeId,
                        OrganisationId    = orgId,
                        OldValue          = null,
                        NewValue = new AuditLogHealthTypeUpdate
                        {
                            HealthTypeName = dbo.HealthTypeName,
                            Description    = request.Description,
                            Sites          = sites,
                            Config         = configObj
                        },
                        CreatedBy         = _currentUserDetails.CurentUserId,
                        CreatedByName     = userName
                    };
                    
                     await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(healthAuditLog);
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // The exception text is sent back to the caller in Message.
                response.Message = ex.Message;
                LogError(ex, null, "CreateHealthType");
            }
            finally
            {
                // Runs on every exit, including the validation returns that happen before the
                // connection is opened.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Builds a short code from the first letters of up to three space-separated words,
        /// upper-cased, and repeats the last letter until the code is three letters long. For
        /// example, "heart rate" gives "HR" and then "HRR", "vitals" gives "VVV", and "blood
        /// pressure daily log" gives "BPD". Only spaces split words, so a tab stays inside a word;
        /// blank input returns an empty string.
        /// </summary>
        private string GenerateHealthTypeShortCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();

            // 1️⃣ Take first letter of first 3 words
            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                sb.Append(char.ToUpperInvariant(words[i][0]));
            }

            // 2️⃣ Pad if less than 3 words
            while (sb.Length < 3 && sb.Length > 0)
            {
                // Repeats the last letter. The Length > 0 condition stops this from reading
                // sb[-1], and non-blank input always supplies at least one letter.
                sb.Append(sb[sb.Length - 1]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads the stored health type, checks the request, and takes a snapshot of the old values
        /// for the audit. It then overwrites fields on the loaded object and, in one transaction,
        /// updates the row and replaces all of its site mappings. Finally it writes an audit record
        /// holding both the old and the new values.
        /// </summary>
        public async Task<BaseResponse> UpdateHealthType(
            int orgId,
            int healthTypeId,
            UpdateHealthTypeRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // ---------- Validate Organisation ----------
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // ---------- Fetch Existing Health Type ----------
                var existing = await _repo.GetHealthTypeById(orgId, healthTypeId);

                // Not found returns 404 before any part of the request body is checked.
                if (existing == null)
                {
                    response.Message = "Unable to find the Health Type with the given ID";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // ---------- Validate Request ----------
                var healthTypeName = request.Name;
                var siteIds = request.SiteIds;
                if (string.IsNullOrWhiteSpace(healthTypeName))
                {
                    response.Message = "Health Type name is required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // As in create, an empty site list is rejected, so an update can never leave a
                // health type without sites.
                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                
                // ---------- Duplicate Check (Excludes the current record) ----------
                int? existingId = _repo.GetHealthTypeIdByOrgId(orgId, healthTypeName);
                // The record's own id is excluded, so keeping the same name passes. With
                // healthTypeId 7, a match on 7 continues, while a match on 9 returns Fail without
                // setting an HTTP code.
                if (existingId.HasValue && existingId.Value != healthTypeId)
                {
                    response.Message = "A Health Type with the same name already exists";
                    return response;
                }

                // ---------- Validate Config Json ----------
                var configJson = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                var configJsonString = configJson != null
                    ? configJson.ToString(Formatting.None)
                    : "{}"; // Send at least an empty JSON for consistent storage

                var jsonValidationResult = JsonSanitizationHelper.ValidateJsonStructure(configJsonString, true);

                if (jsonValidationResult.Status != ResponseStatus.Success)
                {
                    return jsonValidationResult;
                }

                // Store AUDIT LOG Data For Health Type.
                 var healthTypeSites = await _repo.GetSitesByHealthTypeId(healthTypeId);
                    
                // The current mappings are read before the delete below, so the audit keeps the
                // old site names.
                var existingSiteIds = healthTypeSites.Select(s => s.SiteId).ToList();

                var existingSites = _repo.GetSiteNames(orgId, existingSiteIds);
                
                JObject oldConfigObj = null;

                if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) &&
                    existing.ConfigurationJson != "null")
                {
                    // Parsed into an object for the audit. "{}" gives an empty object, while
                    // stored text that is not a JSON object throws into the catch.
                    oldConfigObj = JObject.Parse(existing.ConfigurationJson);
                }

                // This snapshot must be taken before the assignments below, because they change
                // existing in place.
                var oldValue = new AuditLogHealthTypeUpdate
                {
                    HealthTypeName = existing.HealthTypeName,
                    Description    = existing.Description?.Trim(),
                    Sites          = existingSites,
                    Config         = oldConfigObj
                };


                // ---------- Update DBO ----------
                existing.HealthTypeName = healthTypeName;
                existing.ConfigurationJson = configJsonString;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;
                // Description is always overwritten: a null request value clears it, and any other
                // value is stored trimmed.
                existing.Description = request.Description; 
                if (request.Description != null)
                {
                    existing.Description = request.Description.Trim();
                }
                
                // ShortCode changes only when a non-blank value is supplied; otherwise the stored
                // code is kept, and renaming does not regenerate it.
                if(!string.IsNullOrWhiteSpace(request.ShortCode))
                    existing.ShortCode = request.ShortCode.Trim();

                // ---------- Update in Transaction ----------
                _conn.Open();
                // Covers the row update, the mapping delete and the mapping insert, so a failure
                // at any step rolls back all three.
                using (var transaction = _conn.BeginTransaction())
                {
                    // ---------- 1) UPDATE HEALTH TYPE BASIC DATA ----------
                    bool updatedBase = _repo.UpdateHealthType(existing, transaction);
                    // A false result counts as a failed update and ends the call before the
                    // mappings are touched.
                    if (!updatedBase)
                    {
                        transaction.Rollback();
                        response.Message = "Unable to update the Health Type";
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // ---------- 2) UPDATE/ADD/DELETE HEALTH TYPE SITES ----------
                    // Approach: simplest and safest => delete all existing site-mappings and insert the selected ones.
                    bool deletedOldMappings = _repo.DeleteHealthTypeSiteMappings(healthTypeId, transaction);
                    // A rollback here also undoes the row update made in step 1.
                    if (!deletedOldMappings)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to clear existing site mappings.";
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // One timestamp and one user id are shared by every new mapping. All mappings
                    // are recreated, so CreatedOn becomes now even for sites kept from before.
                    var now = DateTime.UtcNow;
                    var userId = _currentUserDetails.CurentUserId;

                    var newSiteMappings = siteIds.Select(siteId => new HealthTypeSiteDBO
                    {
                        HealthTypeId = healthTypeId,
                        SiteId = siteId,
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                    bool insertedMappings = _repo.InsertHealthTypeSites(newSiteMappings, transaction);

                    // A rollback here restores both the deleted mappings and the original row.
                    if (!insertedMappings)
                    {
                        transaction.Rollback();
                        response.Message = "Unable to create site mappings for the Health Type";
                        response.HttpStatusCode = 400;
                        return response;
                    }
                    
                  
                     //get site names for updating the data for audit log 
                     string sites = _repo.GetSiteNames(orgId, siteIds);
                     
                      // existing.ConfigurationJson already holds the new text assigned above, so
                      // this object shows the updated configuration.
                      JObject configObj = null;

                         if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) &&
                             existing.ConfigurationJson != "null")
                         {
                             configObj = JObject.Parse(existing.ConfigurationJson);
                         }
                     
                    // As in create, the audit steps after this commit can throw into the catch,
                    // which reports Error even though the update is already saved.
                    transaction.Commit();

                    // ---------- SUCCESS ----------
                    response.Status = ResponseStatus.Success;
                    response.Message = "Health Type updated successfully.";
                    response.Data = new { Id = healthTypeId };
                    
                    // Audit Log.

                    int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");
                    string userName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                    AuditLogRecordsDbo healthTypeAuditLog = new AuditLogRecordsDbo
                    {
                        ModuleId      = moduleId,
                        EntityId      = healthTypeId,
                        OldValue      = oldValue,
                        NewValue      = new AuditLogHealthTypeUpdate
                        {
                            HealthTypeName = existing.HealthTypeName,
                            Description    = existing.Description?.Trim(),
                            Sites          = sites,
                            Config         = configObj
                        },
                        CreatedBy     = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        CreatedByName  = userName
                    };
                     await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(healthTypeAuditLog );
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "UpdateHealthType");
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns the health type's fields, its configuration parsed into an object, and the ids
        /// of the sites mapped to it.
        /// </summary>
        public async Task<BaseResponse> GetHealthTypeById(int orgId, int healthTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // ---------- Validate Organisation ----------
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // ---------- Fetch HealthType ----------
                var healthType = await _repo.GetHealthTypeById(orgId, healthTypeId);
                if (healthType == null)
                {
                    response.Message = "Unable to find the Health Type with the given ID";
                    response.HttpStatusCode = 404;
                    return response;
                }
                JObject config = null;

                // A blank or literal "null" configuration gives Config as null in the response.
                if (!string.IsNullOrWhiteSpace(healthType.ConfigurationJson) &&
                    healthType.ConfigurationJson != "null")
                {
                    config = JObject.Parse(healthType.ConfigurationJson);
                }
                
                // ---------- Fetch Sites ----------
                var sites = await _repo.GetSitesByHealthTypeId(healthTypeId);

                // ---------- Build Response ----------
                var data = new
                {
                    healthType.Id,
                    healthType.HealthTypeName,
                    healthType.OrganisationId,
                    healthType.Description,
                    healthType.CreatedOn,
                    healthType.CreatedBy,
                    healthType.ModifiedOn,
                    healthType.ModifiedBy,
                    healthType.Status,
                    healthType.ShortCode,
                    Config = config,
                    SiteIds = sites.Select(s => s.SiteId).ToList()
                };

                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetHealthTypeById");
            }

            return response;
        }

        /// <summary>
        /// Returns one page of health types with the total count. Page number and size are echoed
        /// from the filter, and only summary fields are included, with no configuration and no
        /// sites.
        /// </summary>
        public async Task<BaseResponse> GetAllHealthTypes(int orgId, HealthTypeFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // ---------- Validate Organisation ----------
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A null filter becomes a default one, so the site fallback and the echoed paging
                // values always have an object to read.
                if(filter == null)
                    filter = new HealthTypeFilterDTO();

                // ---------- Default Site Filter (if not provided) ----------
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    // With no site filter, the caller's accessible sites are used; this writes
                    // into the filter object the caller passed in.
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // ---------- Fetch Data ----------
                var result = await _repo.GetAllHealthTypes(orgId, filter);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    HealthTypes = result.HealthTypes.Select(ht => new
                    {
                        ht.Id,
                        ht.HealthTypeName,
                        ht.OrganisationId,
                        ht.CreatedOn,
                        ht.CreatedBy,
                        ht.ModifiedOn,
                        ht.ModifiedBy,
                        ht.Status,
                        ht.ShortCode,
                    }).ToList(),
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetAllHealthTypes");
            }

            return response;
        }
        
        
        /// <summary>
        /// Returns dropdown entries for the given sites, or for the caller's accessible sites when
        /// the filter is null or has no site ids. The list is wrapped in
        /// BaseResponseData.HealthTypes.
        /// </summary>
        public async Task<BaseResponse> GetHealthTypesDropdownByOrgId(int   orgId, HealthTypeDropdownFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // If no sites given, fallback to user accessible sites
                var siteIds = filter?.SiteId != null && filter.SiteId.Any()
                    ? filter.SiteId
                    : new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // Fetch dropdown records from repository
                var healthTypes = _repo.GetHealthTypeDropdownList(orgId, siteIds);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { HealthTypes = healthTypes };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHealthTypesDropdownByOrgId");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
        
        
        #region AUDIT HISTORY 

        /// <summary>
        /// Writes an audit entry through AuditLogHelper using the current caller's id and name.
        /// When the helper produces a non-blank comment for that entry, it also saves the comment
        /// as a health history row. Changes to the HealthType entity type are stored as HealthType
        /// history; every other entity type is stored as Health.
        /// </summary>
        private async Task LogAuditAsync(
            int entityId,
            AuditLogEntityType entityType,
            AuditLogChangeType changeType,
            object oldValue,
            object newValue)
        {
            var requestedBy = _currentUserDetails.CurentUserId;
            var requestedByName = new UsersRepo(_conn).GetUserNameById(requestedBy);

            var user = new AuditLogUser(requestedBy, requestedByName);
            
            var auditHelper = new AuditLogHelper();

            var dto = await auditHelper.LogAuditAsync(
                entityId,
                entityType,
                changeType,
                oldValue,
                newValue,
                user
            );

            // Generate comment
            string comment = auditHelper.GenerateAuditComment(dto);

            // No history row is written when the generated comment is blank.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                var alertHistory = new HealthHistoryDbo
                {
                    EntityId = entityId,
                    Comment = comment,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = requestedBy,
                    Status = RecordStatus.Active,
                    EntityType = entityType == AuditLogEntityType.HealthType ? HealthCommentEntityType.HealthType : HealthCommentEntityType.Health
                };

                _repo.InsertHealthHistory(alertHistory);
            }
        }

        /// <summary>
        /// Makes a deep copy through a JSON round trip: the result shares no references with
        /// source, and only members that Json.NET serialises are carried over.
        /// </summary>
        private HealthTypeDBO CloneHealthType(HealthTypeDBO source)
        {
            return JsonConvert.DeserializeObject<HealthTypeDBO>(JsonConvert.SerializeObject(source));
        }
        
        #endregion
        
    }
}

/*
 * Updates, reads and lists MOC categories, and builds the history feed for a MOC request or
 * category. Each public method first checks that the organisation exists, then works on a
 * BaseResponse that starts as Fail and gets 404 or 400 codes on failed lookups and checks.
 * Exceptions become Error. UpdateMocCategory checks its input and captures before and after audit
 * snapshots. In one transaction it then rewrites the category row and replaces its site mappings,
 * and after commit it fills site-module associations and writes an audit entry. GetMocHistory
 * merges paged history rows with all comments for the entity, newest first, and adds the comment
 * count to the repository total. Only UpdateMocCategory opens the shared _conn explicitly and
 * closes it in its finally.
 */
using Amazon.Runtime.Internal;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Checks run in this order: organisation, category in that organisation, name, site list,
        /// site ownership, then configuration JSON. The first failure returns its own message. No
        /// data is written until all of them pass.
        /// </summary>
        public async Task<BaseResponse> UpdateMocCategory(int orgId, int categoryId, UpdateMocCategoryRequestDTO request)
        {
            // Starting as Fail means every early return that only sets Message is reported as a
            // failure. The rollback paths further down set no HttpStatusCode.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The lookup is scoped by orgId, so a category id that belongs to another
                // organisation gives the same 404 as a missing one.
                var existing = await _repo.GetMocCategoryById(orgId, categoryId);
                if (existing == null)
                {
                    response.Message = "No MOC category found for the given ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                string categoryName = request.CategoryName;
                // Normalize configuration: default to {} if not provided
                var siteIds = request.SiteIds;
                // A null Configuration stays a null token here and becomes the "{}" text when
                // configJson is built below.
                JToken configToken = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                // Validate required fields
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Category name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if(siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Every requested id must be in the organisation's site list. For example, with
                // org sites {1,2,3} a request of {2,5} fails on 5 and returns 400. Repeated ids
                // still pass this check.
                var orgSiteIds = organisationRepo.GetSiteIdsByOrgId(orgId);
                if (!siteIds.All(id => orgSiteIds.Contains(id)))
                {
                    response.Message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Formatting.None gives compact JSON text. When ValidateJsonStructure fails, its
                // response is returned as it is, with whatever status and message it carries.
                string configJson = configToken?.ToString(Formatting.None) ?? "{}";
                var validationResponse = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (validationResponse.Status != ResponseStatus.Success)
                {
                    return validationResponse; // Return failure immediately
                }
                var existingSites = await _repo.GetSitesByCategoryId(categoryId);
                var existingSiteIds = existingSites.Select(s => s.SiteId).ToList();

                // Convert JSONs to JObject only if they're present
                JObject existingConfig = null;
                JObject incomingConfig = null;

                // Text that is blank or the literal "null" is treated as no configuration. JSON
                // that is valid but not an object makes JObject.Parse throw, and the catch reports
                // that as Error.
                if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) && existing.ConfigurationJson != "null")
                {
                    existingConfig = JObject.Parse(existing.ConfigurationJson);
                }

                if (!string.IsNullOrWhiteSpace(configJson) && configJson != "null")
                {
                    incomingConfig = JObject.Parse(configJson);
                }

                // The snapshots are built before the entity's fields are overwritten below. If
                // that order were reversed, the old value in the audit entry would equal the new
                // one.
                AuditLogMocCategoryDTO oldValue = new AuditLogMocCategoryDTO
                {
                    CategoryName = existing.CategoryName,
                    Config = existingConfig
                };

                AuditLogMocCategoryDTO newValue = new AuditLogMocCategoryDTO
                {
                    CategoryName = categoryName,
                    Config = incomingConfig
                };


              // CategoryName and ConfigurationJson are replaced outright. ShortCode changes only
              // when the request has a non-blank value, which is trimmed; a blank value keeps the
              // stored code.
              existing.CategoryName = categoryName;
              existing.ConfigurationJson = configJson;
              existing.ModifiedBy = _currentUserDetails.CurentUserId;
              existing.ModifiedOn = DateTime.UtcNow;
                if (!string.IsNullOrWhiteSpace(request.ShortCode))
                {
                    existing.ShortCode = request.ShortCode.Trim();
                }

                // The connection is opened only once validation has passed. The finally block
                // closes it on every path, including the early returns that happen before it is
                // opened.
                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    // Each repository write reports success as a bool. Any false rolls back and
                    // returns Fail with a step-specific message.
                    if (!_repo.UpdateMocCategory(existing, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update MOC category.";
                        return response;
                    }
                    // Site mappings are replaced as a whole: all existing rows for the category
                    // are deleted, then the requested list is inserted. Because both steps share
                    // the transaction, a failed insert leaves the old mappings in place.
                    if (!_repo.DeleteMocSiteMappings(categoryId, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to clear existing site mappings.";
                        return response;
                    }

                    var now = DateTime.UtcNow;
                    var userId = _currentUserDetails.CurentUserId;

                    // All new mapping rows share one timestamp and user as creator and modifier,
                    // and start with Status 1.
                    var mocSiteCategories = siteIds.Select(siteId => new MocSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = 1 // Active
                    }).ToList();

                    if (!_repo.InsertMocSiteCategories(mocSiteCategories, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to associate MOC category with site(s).";
                        return response;
                    }

                    // The steps after the commit run outside the transaction. An exception in the
                    // association fill, the name lookups or audit logging reaches the catch and
                    // reports Error, even though the category change is already stored.
                    transaction.Commit();
                    new OrganisationRepo(_conn).InsertMissingSiteModuleAssociations();

                    // The audit module id is resolved from the module name "MOC" on each update.
                    var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("MOC");
                    var changedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                    var auditRequest = new LogGenericAuditRequest
                    {
                        ModuleId = mimetoModuleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.MocCategory,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = oldValue,
                        NewValue = newValue,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };

                    await new AuditLogHelper()
                   .LogGenericAuditAsync(auditRequest, null);

                    response.Status = ResponseStatus.Success;
                    response.Message = "MOC Category updated successfully.";
                    // On success the data holds only the category id, not the updated record.
                    response.Data = new { CategoryId = categoryId };
                }
            }
            catch (Exception ex)
            {
                // Unlike the listing methods, this returns the exception's own message to the
                // caller.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(UpdateMocCategory));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns false with a message for the first rule that fails; a null request counts as a
        /// missing name. The name lookup uses the trimmed name. categoryId excludes the category
        /// being edited: renaming category 7 to its own name finds id 7 and passes, while a match
        /// on category 9 fails. When categoryId is null, any match fails.
        /// </summary>
        private bool IsValidUpdateMocCategoryInput(int orgId, UpdateMocCategoryRequestDTO request, out string message, int? categoryId = null)
        {
            message = string.Empty;
             if (request == null || string.IsNullOrWhiteSpace(request.CategoryName))
            {
                message = "Category name is required.";
                return false;
            }
            if (request.SiteIds == null || !request.SiteIds.Any()) 
            { 
                message = "Site IDs are mandatory.";
                return false; 
            }
             var orgSiteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            if (!request.SiteIds.All(id => orgSiteIds.Contains(id)))
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }

             var existingId = _repo.GetMocCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim());
            if (existingId.HasValue && existingId.Value != categoryId)
            {
                message = "A MOC category with the same name already exists for the given organisation.";
                return false;
            }
            return true;
        }


        /// <summary>
        /// The stored configuration text is parsed into a JObject so the result carries it as a
        /// nested object, not a string. Blank or "null" text gives a null config. Sites are reduced
        /// to a plain list of site ids.
        /// </summary>
        public async Task<BaseResponse> GetMocCategoryById(int orgId, int categoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var category = await _repo.GetMocCategoryById(orgId, categoryId);
                if (category == null)
                {
                    response.Message = "No MOC category found for the given ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                JObject config = null;

                if (!string.IsNullOrWhiteSpace(category.ConfigurationJson) && category.ConfigurationJson != "null")
                {
                    config = JObject.Parse(category.ConfigurationJson);
                }
                var sites = await _repo.GetSitesByCategoryId(categoryId);
                var result = new
                {
                    category.Id,
                    category.CategoryName,
                    category.OrganisationId,
                    category.CreatedOn,
                    category.CreatedBy,
                    category.ModifiedOn,
                    category.ModifiedBy,
                    category.Status,
                    category.ShortCode,
                    config,
                    Sites = sites.Select(s => s.SiteId).ToList()
                };

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(GetMocCategoryById));

            }

            return response;
        }

        /// <summary>
        /// A missing filter is replaced with a default one. An empty site filter is filled with the
        /// sites the current user can access, so the listing is limited to those unless sites are
        /// passed in. The paging values in the response are taken from the filter as it stood when
        /// the repository was called.
        /// </summary>
        public async Task<BaseResponse> GetAllMocCategories(int orgId, MocCategoryFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                if (filter == null)
                {
                    filter = new MocCategoryFilterDTO();
                }

                if (filter.SiteId == null || filter.SiteId.Count == 0)
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    filter.SiteId = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var result = await _repo.GetAllMocCategories(orgId, filter);


                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    categories = result.Categories,
                    totalCount = result.TotalCount,
                    pageNumber = filter.PageNumber,
                    pageSize = filter.PageSize
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // The exception text is logged but not returned; callers get a generic message.
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllMocCategories));
            }

            return response;
        }

        /// <summary>
        /// The existence check depends on type: a MOC request is checked with MocRequestExists, and
        /// a category with GetMocCategoryById. Any other type skips the check.
        /// </summary>
        public async Task<BaseResponse> GetMocHistory(int orgId, int entityId, MocHistoryFilterDTO filter, MocCommentEntityType type)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            int recordCount = 0;
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                if (type == MocCommentEntityType.Moc)
                {
                    var mocRequestExists = _repo.MocRequestExists(entityId, orgId);
                    if (!mocRequestExists)
                    {
                        response.Message = "MOC Request not found";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }
                else if (type == MocCommentEntityType.MocCategory)
                {
                    var mocCat = await _repo.GetMocCategoryById(orgId, entityId);
                    if (mocCat == null)
                    {
                        response.Message = "No MOC category found for the given ID.";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }

                // The page size is capped by the MAX_PAGE_LIMIT app setting; for example, a limit
                // of 50 turns a requested 100 into 50.
                var limit = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                filter.PageLimit = filter.PageLimit > limit ? limit : filter.PageLimit;
                // PageNumber is overwritten with a row offset, so the filter no longer holds the
                // page number after this. For example, page 3 with limit 20 becomes 40.
                filter.PageNumber = ((filter.PageNumber - 1) * filter.PageLimit);

                // recordCount receives the repository's total count of history rows, which is
                // separate from the page returned.
                List<MocHistoryDBO> mocHistoryDetails = _repo.GetMocHistoryByEntityIdAndType(filter, entityId, type, out recordCount);
                if (type == MocCommentEntityType.Moc && mocHistoryDetails != null)
                {
                    // Attachments are loaded for each history row at the same time, and only for
                    // MOC requests. A null result becomes an empty list, so callers can read
                    // Attachments on each MOC history row without a null check.
                    await Task.WhenAll(mocHistoryDetails.Select(async history =>
                    {
                        history.Attachments = await _repo.GetMocHistoryAttachments(history.Id, IncidentReporter.DAL.Models.EntityType.MocHistory)
                            ?? new List<MocHistoryAttachmentDBO>();
                    }));
                }

                var incidentBLL = new AuditLogBLL(_connectionString, _currentUserDetails);

                // Comments are fetched by the entity type's name as text, so the enum member names
                // must match what the comment store uses.
                var entityComments = await incidentBLL.GetEntityComments(orgId, null, entityId, type.ToString());

                // Each comment is mapped into a MocHistoryDBO so comments and history can be
                // sorted as one list. MocId and EntityId both take entityId, and the comment's
                // numeric status is cast to RecordStatus.
                var commentTable = entityComments.Select(c => new MocHistoryDBO
                {
                    Id = c.Id,
                    MocId = entityId,
                    EntityId = entityId,
                    EntityType = type,
                    Comments = c.Comments,
                    CreatedOn = c.CreatedOn,
                    CreatedBy = c.CreatedBy,
                    CreatedByName = c.CommentedByName,
                    CreatedByPicture = c.CreatedByPicture,
                    Status = (RecordStatus)c.Status
                }).ToList();

                if (mocHistoryDetails == null)
                {
                    mocHistoryDetails = new List<MocHistoryDBO>();
                }
                // Comments are not paged: every comment is added to the current history page
                // before sorting by CreatedOn, newest first.
                mocHistoryDetails = mocHistoryDetails.Concat(commentTable).OrderByDescending(x => x.CreatedOn).ToList();

                // The total adds every comment to the history total. For example, a page of 20
                // rows out of 45 plus 3 comments returns 23 items with recordCount 48.
                recordCount = recordCount + commentTable.Count;

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    entityId = entityId,
                    result = new
                    {
                        recordCount = recordCount,
                        mocHistory = mocHistoryDetails
                    },
                };
            }
            catch (Exception ex)
            {
                // The failure is logged under this method's name, and the caller gets a generic
                // message instead of the exception text.
                LogError(ex, null, nameof(GetMocHistory));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

    }
}

/*
 * Backs two permit-to-work operations on the shared PtwBLL partial class, both working through the
 * class's _conn connection, _repo repository and current-user details. GetAllContractors builds a
 * company list scoped by the caller's site access, then filters, searches, sorts and pages it in
 * memory, and returns the list with a count inside a BaseResponse. UpdatePermitStatusTertiary
 * matches the requested status to the organisation's custom statuses and saves user data and files
 * for users allowed to supply them. For statuses that close elements, it also cancels the permits
 * that cascade from the given one and publishes a cancel event for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Caching;
using AutoMapper;
using DocumentService;
using IncidentReporter.API.Models;
using NLog;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Web;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Web.UI;
using NPOI.OpenXmlFormats.Dml;
using AngleSharp.Io;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Every failure is caught and logged, so callers always receive a BaseResponse. It starts
        /// as Fail and becomes Success only once the list has been assembled.
        /// </summary>
        public async Task<BaseResponse> GetAllContractors(PermitToWorkPaginationParam permitToWorkPaginationParams,
            int organisationId)
        {
            var getAllContractors = new BaseResponse(ResponseStatus.Fail);
            var contractors = new List<CompanyDBO>();
            try
            {
                {
                    // When no site filter is supplied, the request's SiteId is overwritten with
                    // every site the current user can access. The branch below then normally runs
                    // scoped to those sites rather than to the whole organisation.
                    var site = permitToWorkPaginationParams.SiteId;
                    if (site == null || !site.Any())
                    {
                        
                        //if the user is only applying categuery filter and not site filter
                        //then the user has not choosen any site from the filter or in none of the sites
                        var incidentRepo = new IncidentsRepo(_conn);
                        permitToWorkPaginationParams.SiteId = incidentRepo.GetUserAccessibleSites(organisationId,
                            _currentUserDetails.CurentUserId);
                    }

                    // With sites, companies are found through the users who belong to them. Only
                    // when no sites remain does the code fall back to every company of the
                    // organisation, filtered by CompanyTypeId, with a null type passed as 0.
                    if (permitToWorkPaginationParams != null
                        && permitToWorkPaginationParams.SiteId != null
                        && permitToWorkPaginationParams.SiteId.Any())
                    {

                        var incidentRepo = new IncidentsRepo(_conn);
                        //if we have sites, then get the list of user ids who are admins or observes for any of the selected site ids
                        var userIds = incidentRepo.GetDistinctUserIdsBySiteIds(organisationId, permitToWorkPaginationParams.SiteId);


                        contractors = await _repo.GetCompanyByOrganisationIdAndUserIds(organisationId, userIds);
                    }
                    else
                    {
                        //get data of all the companies
                        contractors = await _repo.GetAllCompanyByOrganisationId(organisationId, permitToWorkPaginationParams.CompanyTypeId
                           ?? 0);
                    }
                }


                // Drops the organisation's default company from the list but keeps companies whose
                // Id is null, so the result lists only the other contractor companies.
                if (permitToWorkPaginationParams.ContractorCompaniesOnly)
                {
                    //get the default contractor company of the organisation
                    var defaultCompanyId = _repo.GetDefaultCompany(organisationId);

                    contractors = contractors
                        .Where(c => c.Id != defaultCompanyId || c.Id == null)
                        .ToList();
                }

                // count is taken before the search filter and paging, so it reports the size of
                // the scoped list, not the number of rows that match the search or fit on the
                // page. An empty list returns straight away with a zero count.
                var count = contractors.Count;
                if (contractors.Count == 0)
                {
                    getAllContractors.Status = ResponseStatus.Success;
                    getAllContractors.Data = new { data = contractors, count };
                    return getAllContractors;
                }

                // Case-insensitive substring match on either the name or the short code. For
                // example, the term "bui" keeps a company named "Buildco" and one with short code
                // "ABUI". A null name or code never matches.
                if (!string.IsNullOrEmpty(permitToWorkPaginationParams?.SearchTerm))
                {
                    contractors = contractors.Where(item =>
                       (item.CompanyName != null &&
                             item.CompanyName
                             .IndexOf(permitToWorkPaginationParams.SearchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0)
                          || (item.CompanyShortCode != null &&
                             item.CompanyShortCode
                             .IndexOf(permitToWorkPaginationParams.SearchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    ).ToList();
                }

                //sorting
                if (!string.IsNullOrEmpty(permitToWorkPaginationParams?.SortingColumn))
                {
                    // Column names are compared in lower case, and any column other than id,
                    // companyname or shortcode sorts by Id. Only a SortingOrder of "desc", in any
                    // case, sorts descending; any other value sorts ascending.
                    switch (permitToWorkPaginationParams.SortingColumn.ToLower())
                    {
                        case "id":
                            contractors = permitToWorkPaginationParams.SortingOrder.ToLower() == "desc"
                                ? contractors
                                    .OrderByDescending(item => item.Id)
                                    .ToList()
                                : contractors
                                    .OrderBy(item => item.Id)
                                    .ToList();
                            break;
                        case "companyname":
                            contractors = permitToWorkPaginationParams.SortingOrder.ToLower() == "desc"
                                ? contractors
                                    .OrderByDescending(item => item.CompanyName)
                                    .ToList()
                                : contractors
                                    .OrderBy(item => item.CompanyName)
                                    .ToList();
                            break;
                        case "shortcode":
                            contractors = permitToWorkPaginationParams.SortingOrder.ToLower() == "desc"
                                ? contractors
                                    .OrderByDescending(item => item.CompanyShortCode)
                                    .ToList()
                                : contractors
                                    .OrderBy(item => item.CompanyShortCode)
                                    .ToList();
                            break;
                        default:
                            contractors = permitToWorkPaginationParams.SortingOrder.ToLower() == "desc"
                                ? contractors
                                    .OrderByDescending(item => item.Id)
                                    .ToList()
                                : contractors
                                    .OrderBy(item => item.Id)
                                    .ToList();
                            break;
                    }
                }

                // Pagination
                var pageNumber = permitToWorkPaginationParams.PageNumber ?? 1;
                // Both values default to 1 for the response, but the list is sliced only when the
                // caller sent both a page number and a limit. Otherwise the whole filtered list is
                // returned with pageNumber 1 and pageSize 1.
                var pageSize = permitToWorkPaginationParams.PageLimit ?? 1;

                if (permitToWorkPaginationParams?.PageNumber != null &&
                    permitToWorkPaginationParams?.PageLimit != null)
                {
                    pageNumber = permitToWorkPaginationParams.PageNumber.Value;
                    pageSize = permitToWorkPaginationParams.PageLimit.Value;

                    // Page numbers are 1-based: page 3 with a limit of 10 skips 20 items and takes
                    // the next 10. A page past the end yields an empty list.
                    contractors = contractors
                        .Skip((pageNumber - 1) * pageSize)
                        .Take(pageSize)
                        .ToList();
                }

                getAllContractors.Status = ResponseStatus.Success;
                getAllContractors.Data = new
                {
                    data = contractors,
                    pageSize,
                    pageNumber,
                    count
                };


            }
            catch (Exception ex)
            {
                // Exception details go only to the log; the caller sees a generic message with
                // Error status.
                getAllContractors.Message = "An unexpected error occurred.";
                getAllContractors.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            return getAllContractors;
        }

        /// <summary>
        /// The response stays Fail unless the requested status is one of the organisation's custom
        /// statuses and user data, permit files or file resources are supplied. A matching status
        /// with none of these can still close elements below but is returned as Fail.
        /// </summary>
        public async Task<BaseResponse> UpdatePermitStatusTertiary(PTWTertiaryStatusUserDBO request, int orgId, int permitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                //check if custom is allowed for incident reports
                List<PtwCustomStatus> customStatusList = new PtwRepo(_conn).GetCustomStatusesForOrg(orgId);

                // The custom status is matched by its numeric id against request.Status. An
                // unmatched status skips all work and returns Fail with no message.
                PtwCustomStatus ptwStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)request.Status.Value);

                if (ptwStatus != null)
                {
                    //only do the following if the data validation is passed
                    if ((request.UserDataFields != null && request.UserDataFields.Any())
                        || (request.FileResources != null && request.FileResources.Any())
                        || (request.PermitFiles != null && request.PermitFiles.Any()))
                    {
                        //this is a custom user data capture task
                        //nothing to be done, just save the file resource files and save them
                        //lets run a thread the will handle the file upload
                        MySqlTransaction transaction = _conn.StartTransaction();
                        // Preferences are read inside the new transaction. Their
                        // AdditionalStatusInfo.AffectedUsers list decides which user may supply
                        // data for which status, and DefaultPermitPrefix is passed on to the
                        // status-data save.
                        var preferences = new PreferencesRepo(_conn).GetPreferences(orgId, transaction);
                        if ((request.UserDataFields != null && request.UserDataFields.Any())
                            || (request.PermitFiles != null && request.PermitFiles.Any()))
                        {
                            // check if the tertiary status user from list of user whose data is to be captured
                            var UserList = preferences.AdditionalStatusInfo.AffectedUsers;
                            if (UserList != null)
                            {
                                // A user may supply data only when an entry matches both the
                                // requested status and the request's UserId. With no match, the
                                // response is marked NoAccess and neither user data nor permit
                                // files are saved.
                                var user = UserList.FirstOrDefault(s => s.StatusId
                                    == (int)request.Status.Value && s.UserId == request.UserId);
                                if (user != null)
                                {
                                    //save the userdata/files
                                    if (request.UserDataFields != null && request.UserDataFields.Any())
                                    {
                                        // When UserDataFields are present, the save runs on a
                                        // long-running task that is not awaited, so the response
                                        // can return before the data is written. Permit files sent
                                        // without user data are saved synchronously instead.
                                        Task.Factory.StartNew(() => new PtwStatusRepo(_conn)
                                        .UpdatePermitStatusData(request, preferences.DefaultPermitPrefix, orgId), TaskCreationOptions.LongRunning);
                                    }

                                    else if (request.PermitFiles != null && request.PermitFiles.Any())
                                    {
                                        new PtwStatusRepo(_conn).UpdatePermitStatusData(request, preferences.DefaultPermitPrefix, orgId);
                                    }


                                }
                                else
                                {
                                    response.Status = ResponseStatus.Fail;
                                    response.Message = ResponseMessages.NoAccess;
                                }
                            }
                        }
                        // File resources are uploaded on a separate long-running task whenever
                        // they are present, independently of the affected-user check. The upload
                        // carries the current user's id and IP address along with the permit
                        // files.
                        if (request.FileResources != null && request.FileResources.Any())
                        {
                            Task.Factory.StartNew(() => new FileResourcesBLL(_conn).InsertFileResourceFiles(new InsertFileResource
                            {
                                FileResources = request.FileResources,
                                UserId = _currentUserDetails.CurentUserId,
                                IpAddress = _currentUserDetails.IpAddress,
                                PermitFiles = request.PermitFiles,
                            }), TaskCreationOptions.LongRunning);
                        }

                        if (transaction != null)
                        {
                            transaction.Commit();
                        }

                        // Success is reported unless the affected-user check set NoAccess. The
                        // background tasks started above may still be running at this point.
                        if (response.Message != ResponseMessages.NoAccess)
                        {
                            response.Status = ResponseStatus.Success;
                        }
                    }

                    if (ptwStatus != null && ptwStatus.ShouldCloseElements)
                    {
                        //close all the associated process flows
                        var flowRepo = new ProcessFlowsRepo(_conn);
                        // The requested permit is removed from the cascade list if present, so
                        // only the other permits in the chain are cancelled. For example, ids [10,
                        // 11, 12] for permit 10 cancel 11 and 12.
                        var permitIds = flowRepo.GetCascadingPermitIds(request.PermitId, orgId);
                        permitIds = permitIds.Where(p => p != request.PermitId).ToList();
                        await flowRepo.CancelPermits(permitIds);

                        // One cancel event per cancelled permit is published, each carrying the
                        // CANCELLED status, but only when NSQ publishing is turned on in
                        // configuration.
                        if (DALConfigUtil.TurnOnNSQPublish)
                        {
                            foreach (int id in permitIds)
                            {
                                await _nsqService.PublishAsync(ApplicationConstants.IncidentCancelTopic, new PermitModificationModel()
                                {
                                    TopicName = ApplicationConstants.IncidentCancelTopic,
                                    PermitId = id,
                                    UpdatedStatus = (int)PermitStatus.CANCELLED
                                });
                            }
                        }


                    }


                    if (response == null)
                    {
                        response = new BaseResponse(ResponseStatus.Fail);
                    }
                }
            }
            catch (Exception exe)
            {
                // Errors are only logged, and whatever status was set before the exception is
                // returned, with no message attached.
                _logger.Error(exe);
            }
            return response;

        }
    }
}

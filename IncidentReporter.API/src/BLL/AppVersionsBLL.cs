/*
 * Wraps the app-version repository in handlers that check input, clamp and convert paging values,
 * call the repository and pack the outcome into a BaseResponse. Each handler starts from a Fail
 * response and raises it to Success only when the repository returns rows, a new id or an
 * updated-row count. An exception inside a handler's try block is logged through the inherited
 * LogError and becomes an Error response with a generic message. One repository is built in the
 * constructor from the given connection string and shared by all the handlers.
 */
using AutoMapper;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using ImageMagick;

namespace IncidentReporter.API.BLL
{
    public sealed class AppVersionsBLL : BaseBLL
    {
        /// <summary>
        /// Built once per instance in the constructor and reused by every handler.
        /// </summary>
        private AppVersionsRepo _repo;
        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public AppVersionsBLL(string connectionString) : base()
        {
            this._repo = new AppVersionsRepo(connectionString);
        }

        /// <summary>
        /// Get App Versions
        /// </summary>
        /// <param name="appVersionsFilter"></param>
        /// <returns></returns>
        public BaseResponse Get(AppVersionsFilter appVersionsFilter)
        {
            // Starting from Fail means any early return or unmet condition reports failure without
            // further work.
            var response = new BaseResponse(ResponseStatus.Fail);
            
            // Runs outside the try block, so this rejection returns Fail with a message rather
            // than Error.
            if (appVersionsFilter == null || string.IsNullOrWhiteSpace(appVersionsFilter.DeviceType))
            {
                response.Message = "Required Device Type";
                return response;
            }
            
            try
            {
                // The setting is read on every call; a missing key converts to 0, and a
                // non-numeric value throws FormatException, which the catch below turns into an
                // Error response.
                var maxLimitPage = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                var totalNumberOfRecords = 0;

                appVersionsFilter = appVersionsFilter ?? new AppVersionsFilter();
                // Only the upper end is capped: with a maximum of 50, a request for 200 becomes
                // 50, while 20 stays 20.
                appVersionsFilter.PageLimit = (appVersionsFilter.PageLimit > maxLimitPage) ? maxLimitPage : appVersionsFilter.PageLimit;

                // PageNumber is overwritten with a row offset before it reaches the repository:
                // page 3 with limit 20 gives (3-1)*20 = 40 rows skipped, and page 1 gives 0.
                appVersionsFilter.PageNumber = ((appVersionsFilter.PageNumber - 1) * appVersionsFilter.PageLimit);

                // The repository fills totalNumberOfRecords through the out parameter, separately
                // from the page it returns.
                var appVersions = this._repo.Get(appVersionsFilter, out totalNumberOfRecords);
                // Success is set even when the page is empty, unlike GetAllVersions.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    AppVersions = appVersions,
                    TotalNumberOfRecords = totalNumberOfRecords
                };
                
            }
            catch (Exception ex)
            {
                LogError(ex, null, "Get");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Get All Versions
        /// </summary>
        /// <param name="filterAppVersion"></param>
        /// <returns></returns>
        public BaseResponse GetAllVersions(FilterAppVersion filterAppVersion)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var maxLimitPage = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                var totalNumberOfRecords = 0;

                // A null filter is replaced with a default one, so the paging below runs on its
                // default values.
                filterAppVersion = filterAppVersion ?? new FilterAppVersion();
                filterAppVersion.PageLimit = (filterAppVersion.PageLimit > maxLimitPage) ? maxLimitPage : filterAppVersion.PageLimit;

                filterAppVersion.PageNumber = ((filterAppVersion.PageNumber - 1) * filterAppVersion.PageLimit);

                var appVersions = this._repo.GetAllVersions(filterAppVersion, out totalNumberOfRecords);

                // A null or empty result leaves the status at Fail with no message.
                if (appVersions != null && appVersions.Count > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData
                    {
                        AppVersions = appVersions,
                        TotalNumberOfRecords = totalNumberOfRecords
                    };
                }

            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllVersions");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Add App Version
        /// </summary>
        /// <param name="newRecord"></param>
        /// <returns></returns>
        public BaseResponse AddVersion(AppVersionDBO newRecord)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The id returned by the insert is written back onto the caller's record, which is
                // then returned in Data.
                newRecord.Id = this._repo.InsertAppVersion(newRecord);

                // A zero or negative id is treated as a failed insert.
                if (newRecord.Id > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData
                    {
                        AppVersion = newRecord
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "AddVersion");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Update Version
        /// </summary>
        /// <param name="id"></param>
        /// <param name="updatedRecord"></param>
        /// <returns></returns>
        public BaseResponse UpdateVersion(int id, AppVersionDBO updatedRecord)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Only zero is rejected here, and the message is placed in Data as an anonymous
            // object, not in Message.
            if (id == 0)
            {
                response.Data = new { Message = "Enter a valid Id" };
                return response;
            }
            // The id argument overrides any Id in the body; because this line runs before the try
            // block, a null record throws to the caller.
            updatedRecord.Id = id;
            try
            {
                var updateCount = this._repo.UpdateAppVersion(updatedRecord);
                // No affected rows, such as an id that matches nothing, keeps the status at Fail.
                if (updateCount > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateVersion");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}

/*
 * Serves the module versions and the module API lists for the current user, reshaping flat
 * repository rows into a structure grouped by organisation. While fetching versions it also
 * records the app version the client reports. It updates the user's history row when one exists
 * and inserts one otherwise. Both methods return a BaseResponse that starts as Fail, becomes
 * Success with data, or becomes Error with a generic message once the exception is logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public class VersionsBLL : BaseBLL
    {
        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private VersionsRepo _repo;
        private RequestParams _currentUserDetails;
        /// <summary>
        /// One connection is created per instance and handed to the repository, so every repository
        /// call made by this object shares it.
        /// </summary>
        private MySqlConnection _conn;
        private string _connectionString = string.Empty;

        public VersionsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new VersionsRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }
        public async Task<BaseResponse> GetAllModuleVersions(string AppVersion)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var userId = _currentUserDetails.CurentUserId;
                var allVersions = await _repo.GetAllModuleVersions(userId);
                // Rows are grouped by organisation. For example, rows (org 1, module 4), (org 1,
                // module 5) and (org 2, module 4) yield two entries: org 1 with two modules and
                // org 2 with one.
                var moduleVersions = allVersions
                    .GroupBy(org => org.OrganisationId)
                    .Select(orgGroup => new OrgDBO
                    {
                        OrganisationId = orgGroup.Key,
                        Modules = orgGroup.Select(module => new ModuleDBO
                        {
                            ModuleId = module.ModuleId,
                            Version = module.Version,
                            Type = module.Type
                        }).ToList()
                    }).ToList();
                // A blank AppVersion skips recording. Otherwise the history write happens before
                // the empty check, so the app version is saved even when no module versions come
                // back.
                if (!string.IsNullOrWhiteSpace(AppVersion))
                {
                    var userHistory = await _repo.GetUserHistoryAsync(userId);
                    if (userHistory != null)
                    {
                        await _repo.UpdateAppVersionAsync(userId, AppVersion);
                    }
                    else
                    {
                        await _repo.InsertUserHistoryAsync(userId, AppVersion);
                    }
                }
                // An empty grouping returns Fail with a message, not Success with an empty list.
                if (moduleVersions == null || !moduleVersions.Any())
                {
                    response.Message = "No Versions found for any module.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Data = moduleVersions;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // The client gets only a generic message; the exception details go to LogError.
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllModuleVersions");
            }
            return response;
        }
        public async Task<BaseResponse> GetAllModuleApis()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var versions = await _repo.GetAllModuleApis();
                // A null or empty result is reported as Fail rather than Error.
                if (versions == null || !versions.Any())
                {
                    response.Message = "No APIs found for any module.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Data = versions;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllModuleApis");
            }
            return response;
        }
    }
}

/*
 * Manages a blacklist of JWT IDs (JTIs) through JwtRepo: one method checks whether an ID is
 * recorded, and another stores an ID with its user. Failures while storing are logged to a
 * separate exception logger and returned as a Fail response.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;

using System;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public class JwtBLL : BaseBLL
    {
        private JwtRepo _repo;
        private string _connectionString;

        Logger _logger = LogManager.GetCurrentClassLogger();
        Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public JwtBLL(string connectionString)
        {
            _repo = new JwtRepo(connectionString);
            _connectionString = connectionString;
        }

        /// <summary>
        /// Any count above zero means blacklisted, so duplicate rows for one ID still return true;
        /// unlike the add path, this call is synchronous.
        /// </summary>
        public bool CheckJtiBlacklisted(string jti)
        {
            if (_repo.GetBlacklistedJtiCount(jti) > 0)
            {
                return true;
            }
            return false;
        }

        public async System.Threading.Tasks.Task<BaseResponse> AddJtiToBlacklist(string jti, long userId)
        {
            try
            {
                // The success log and the Success response are reached only after this write
                // completes without throwing.
                await _repo.AddJtiToBlacklist(jti, userId);
                LogInfo(string.Format("JTI {0} for userId = {1} is saved to database.", jti, userId), null, "AddJtiToBlacklist");
                return new BaseResponse(ResponseStatus.Success)
                {
                    Message = "JTI added to blacklist successfully."
                };
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Error while adding JTI to blacklist.");
                // Errors are not rethrown, so callers must check the response status rather than
                // catch exceptions.
                return new BaseResponse(ResponseStatus.Fail)
                {
                    Status = ResponseStatus.Fail,
                    Message = "An error occurred while adding JTI to blacklist."
                };
            }
        }
    }
}

/*
 * Loads the transition history of one record for an organisation and returns it wrapped in a
 * BaseResponse. The organisation must exist first. Then the module id is mapped to a table name
 * and an entity-id column, which the repository uses to fetch the history as a JSON string. That
 * string is deserialized into TransitionHistoryDbo items. Every failure is reported through the
 * response status and message rather than thrown.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Class TransitionHistoryBLL.
    /// </summary>
    public class TransitionHistoryBLL : BaseBLL
    {
        /// <summary>
        /// Set only by the two-argument constructor; the one-argument constructor leaves it null.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly TransitionHistoryRepo _transitionHistoryRepo;
        private readonly MySqlConnection _conn;

        /// <summary>
        /// Initializes a new instance of the <see cref="TransitionHistoryBLL"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="currentUserDetails">The current user details.</param>
        public TransitionHistoryBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _transitionHistoryRepo = new TransitionHistoryRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransitionHistoryBLL"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public TransitionHistoryBLL(string connectionString)
        {
            _connectionString = connectionString;
            _transitionHistoryRepo = new TransitionHistoryRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
        }
        /// <summary>
        /// Gets the transition history for record.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="entityId">The entity identifier.</param>
        /// <returns>BaseResponse.</returns>
        public async Task<BaseResponse> GetTransitionHistoryForRecord(int orgId, int moduleId, int entityId)
        {
            // Starts as Fail, so an early return that does not change the status reports failure.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                // A missing organisation leaves the status at Fail, while a missing table mapping
                // below is marked Error.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var tableMapping = await new ModuleIdTableMappingRepo(_connectionString).GetModuleIdTableMappingByModuleId(moduleId);

                if (tableMapping == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No table mapping found for the given module id.";
                    return response;
                }

                // The mapping decides which table and id column are read, so this one method
                // serves every module that has a mapping row.
                var historyResult = await _transitionHistoryRepo.GetTransitionHistoryForRecord(tableMapping.TableName, tableMapping.EntityIdColumnName, entityId);

                // A null or empty JSON result becomes an empty list, so a record with no history
                // returns an empty array rather than null.
                var transitionHistoryData = string.IsNullOrEmpty(historyResult) ? new System.Collections.Generic.List<DAL.Models.TransitionHistoryDbo>() : JsonConvert.DeserializeObject<System.Collections.Generic.List<DAL.Models.TransitionHistoryDbo>>(historyResult);

                response.Status = ResponseStatus.Success;
                // The list is wrapped in an anonymous object, so callers receive it under a
                // transitionHistoryData property.
                response.Data = new { transitionHistoryData };

                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Any exception, including a JSON parse error, becomes an Error response carrying
                // the exception message; nothing is logged here.
                response.Message = $"An error occurred while fetching transition history: {ex.Message}";
                return response;
            }
        }
    }
}

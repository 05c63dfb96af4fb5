/*
 * Serves audit-log history for an entity. It reads comment and history rows for an organisation,
 * module, entity and type, and attaches each row's attachment list. It also lists the audit-log
 * entity type enum and inserts new comments. The connection and repo are built once per instance
 * in the constructor and shared by the read methods. Failures are logged with the method name: the
 * response-returning methods report them through a status and a generic message, while
 * GetEntityComments returns an empty list instead.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public class AuditLogBLL : BaseBLL
    {
        /// <summary>
        /// Bound to _conn, which is created in the constructor, so every read through it uses the
        /// same connection object.
        /// </summary>
        private AuditLogHistoryRepo _repo;
        private RequestParams _currentUserDetails;

        private MySqlConnection _conn;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private string _connectionString = string.Empty;

        /// <summary>
        /// Use this constructor when AddEntityComments will be called, since that method takes the
        /// creator id from these user details.
        /// </summary>
        public AuditLogBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new AuditLogHistoryRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves the current user details unset, so instances built this way suit the read methods
        /// only.
        /// </summary>
        public AuditLogBLL(string connectionString)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new AuditLogHistoryRepo(_conn);
        }

        /// <summary>
        /// Loads history rows and then, only when there are rows and the entity type has an entry
        /// in AuditLogToEntityTypeMap, fetches attachments for all row ids in one call and assigns
        /// them per row. Status is Success even when no rows match, with Data then an empty list.
        /// </summary>
        public async Task<BaseResponse> GetAuditLogComments(int orgId, int moduleId, int entityId, AuditLogEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null result becomes an empty list, so the Any check below and the returned
                // Data are never null.
                var auditLogHistory = (await _repo.GetAuditLogsByEntityModuleAndTypeAsync(moduleId, entityId, entityType, orgId)) ?? new List<AuditLogHistoryDbo>();

                // Types missing from the map skip the attachment lookup, leaving each row's
                // Attachments as the repo returned it.
                if (auditLogHistory.Any() &&
                    AuditLogToEntityTypeMap.TryGetValue(entityType, out var attachmentEntityType))
                {
                    var historyIds = auditLogHistory
                        .Select(h => h.Id)
                        .ToList();

                    // The result is keyed by history id; for ids [5, 7] where only 5 has files,
                    // row 7 gets an empty list from the loop below.
                    var mappedAttachments = await _repo.GetAttachmentsByEntitiesAsync(historyIds, attachmentEntityType);

                    foreach (var history in auditLogHistory)
                    {
                        // Rows without a key get an empty list rather than null, so callers can
                        // enumerate Attachments on every row of a mapped type.
                        history.Attachments = mappedAttachments.ContainsKey(history.Id)
                            ? mappedAttachments[history.Id]
                            : new List<AuditLogHistoryAttachmentDbo>();
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = auditLogHistory;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAuditLogComments));
            }

            return response;
        }

        /// <summary>
        /// Translates an audit-log type to the entity type its attachments are stored under;
        /// Workplace and WorkplaceCompletion both map to Workplaces, so their attachments are
        /// looked up under the same type.
        /// </summary>
        private static readonly Dictionary<AuditLogEntityType, EntityType> AuditLogToEntityTypeMap = new Dictionary<AuditLogEntityType, EntityType>
        {
            { AuditLogEntityType.Incident, EntityType.Incident },
            { AuditLogEntityType.IncidentCompletion, EntityType.IncidentCompletionAttachments },
            { AuditLogEntityType.IncidentPository, EntityType.IncidentPositoryCommentsAttachments },
            { AuditLogEntityType.NearMiss, EntityType.NearMiss },
            { AuditLogEntityType.NearMissCompletion, EntityType.NearMissCompletionAttachments },
            { AuditLogEntityType.Workplace, EntityType.Workplaces },
            { AuditLogEntityType.RiskAssessment, EntityType.RiskAssessment },
            { AuditLogEntityType.HazardReporting, EntityType.HazardReporting },
            { AuditLogEntityType.Inspection, EntityType.Inspection },
            { AuditLogEntityType.InspectionResponse, EntityType.InspectionResponse },
            { AuditLogEntityType.WorkplaceCompletion, EntityType.Workplaces },
            { AuditLogEntityType.RiskAssessmentCompletion , EntityType.RiskAssessmentCompletion},
            { AuditLogEntityType.HazardReportReply, EntityType.HazardReportReplyAttachments },
            { AuditLogEntityType.IncidentInvestigation, EntityType.IncidentInvestigationAttachments },
        };

        /// <summary>
        /// Builds name and number pairs for every AuditLogEntityType value, sorted by numeric
        /// value, for use as a lookup list.
        /// </summary>
        public BaseResponse GetAuditLogEntityTypes()
        {
            var res = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var entityTypes = Enum.GetValues(typeof(AuditLogEntityType))
                                      .Cast<AuditLogEntityType>()
                                      .Select(e => new { Id = e.ToString(), Value = (int)e })
                                      .OrderBy(e => e.Value)
                                        .ToList();


                res.Status = ResponseStatus.Success;
                res.Data = entityTypes;
            }
            catch (Exception ex)
            {
                res.Status = ResponseStatus.Error;
                res.Message = "An unexpected error occurred.";
                LogError(ex, null, $"{nameof(GetAuditLogEntityTypes)}");
            }

            return res;
        }

        /// <summary>
        /// Returns Error when the organisation does not exist and Success with the built record
        /// after an insert. An empty or null comment falls through to a bare Fail response with no
        /// message.
        /// </summary>
        public async Task<BaseResponse> AddEntityComments(CreateCommentRequestDto request)
        {
            try
            {
                var BaseRepo = new OrganisationRepo(_conn);
                var org = await BaseRepo.GetOrgById(request.OrganisationId);
                if (org == null)
                {
                    return new BaseResponse(ResponseStatus.Error)
                    {
                        Message = "No Organisation found for given orgId"
                    };
                }
                // Requires the instance to have been built with the constructor that takes user
                // details.
                var currentUserId = _currentUserDetails.CurentUserId;
                if (!string.IsNullOrEmpty(request.Comment))
                {
                    // The entity type is stored as the enum name string, and CreatedOn is UTC.
                    var auditLogHistory = new AuditLogHistoryDbo()
                    {
                        ModuleId = request.ModuleId,
                        EntityId = request.EntityId,
                        EntityType = request.EntityType.ToString(),
                        OrganisationId = request.OrganisationId,
                        Comments = request.Comment,
                        CreatedBy = currentUserId,
                        CreatedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active,
                    };
                    // The insert goes through a separate repo built from the configured connection
                    // string rather than the instance's _conn.
                    var rowsAffected = await new AuditLogHistoryRepo(AppConfig.Conn("CONNECTION_STRING")).InsertEntityCommentAsync(auditLogHistory);

                    return new BaseResponse(ResponseStatus.Success)
                    {
                        Message = "Comments saved successfully",
                        Data = auditLogHistory
                    };
                }
            }
            catch (Exception ex)
            {
                var response = new BaseResponse(ResponseStatus.Fail);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(AddEntityComments));
                return response;
            }

            return new BaseResponse(ResponseStatus.Fail);
        }



        /// <summary>
        /// Any exception is logged and turned into an empty list, so callers see an error and a
        /// lack of rows the same way.
        /// </summary>
        public async Task<List<AuditLogHistoryDbo>> GetEntityComments(int orgId, int? moduleId, int entityId, string entityType)
        {
            try
            {
                var result = await _repo.GetEntityCommentsAsync(moduleId, entityId, entityType, orgId);
                return result ?? new List<AuditLogHistoryDbo>();
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetEntityComments));
                return new List<AuditLogHistoryDbo>();
            }
        }

    }
}

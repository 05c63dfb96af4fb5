using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Exceptions;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Handles all entity state/workflow-related actions via The State Router API.
    /// </summary>
    public class EntityStateWorkflowHandler
    {
        #region Private Variables
        private readonly string _baseWorkflowStateRouterApiUrl;
        #endregion

        #region Constructor
        public EntityStateWorkflowHandler()
        {
            // The base URL is read once per handler instance. Each call appends an endpoint
            // template from AppSettings, formatted with positional ids such as {0} for the
            // organisation and {1} for the module.
            _baseWorkflowStateRouterApiUrl = AppConfig.Get("ALRATEC_STATE_ROUTER_API_BASE_URL");
        }
        #endregion

        #region Public Methods (Asynchronous)
        /// <summary>
        /// Starts the workflow for a new entity of the module by executing the start trigger in the State Router.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="request">The initialize workflow state request containing user context.</param>
        /// <returns>The initial workflow state result with state name, screen, and notifications.</returns>
        public async Task<InitialWorkflowStateResult> InitializeWorkflowStateAsync(int organisationId, int moduleId, InitializeWorkflowStateRequestDto request, Dictionary<string, List<int>> actorContext = null)
        {
            // No EntityId or CurrentState is sent, because the entity does not exist yet. The
            // starting user is registered as the "Creator" static actor, so later approval rules
            // keyed on "Creator" can resolve to them.
            var transitionRequest = new EntityStateTransitionRequestDto
            {
                Dimensions = request.Dimensions,
                Entity = new StatefulEntityDto
                {
                    ModuleId = moduleId,
                },
                User = new UserContextDto { UserId = request.User.UserId, Roles = request.User.Roles },
                ActorContext = actorContext,
                Trigger = request.StartTriggerName,
                StaticActors = new Dictionary<string, List<int>>
                {
                    { "Creator", new List<int> { request.User.UserId } }
                },
            };

            var response = await ExecuteTransitionAsync(organisationId, transitionRequest).ConfigureAwait(false);

            // Initialization only succeeds when the start trigger actually advanced the entity. A
            // successful response with any other outcome, such as a pending approval, is treated
            // as a failure. With a 404 there is no response message, so the fallback text is used.
            if (response == null || !response.IsSuccess || response.Outcome != TransitionOutcome.StateAdvanced)
                return new InitialWorkflowStateResult { IsSuccess = false, ErrorMessage = response?.ErrorMessage ?? "No workflow found for the given module"};

            return new InitialWorkflowStateResult
            {
                IsSuccess = true,
                StateName = response.NewState,
                StateTypeId = response.NewStateTypeId,
                StartUiScreen = response.NextUiScreen,
                Notifications = response.Notifications,
                RecordedAction = response.RecordedAction,
                EnforceGeoFence = response.EnforceGeoFence,
                NotificationContext = response.NotificationContext
            };
        }

        /// <summary>
        /// Executes the module level work flow in movement i.e. in/out of workflow states in The State Router API.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="entityId">The entity identifier.</param>
        /// <param name="currentEntityState">The current entity state.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="userMimetoRoles">The user mimeto roles.</param>
        /// <param name="createdBy">The created by.</param>
        /// <param name="trigger">The trigger.</param>
        /// <param name="response">The response.</param>
        /// <param name="actionsTaken">The actions taken.</param>
        /// <returns></returns>
        public async Task<EntityStateTransitionResponseDto> ExecuteWorkflowTransitionAsync(int orgId, int moduleId, int entityId, string currentEntityState, int userId, List<int> userMimetoRoles
            , int createdBy, string trigger, string comments, BaseResponse response, List<ActorActionEntryDto> actionsTaken, Dictionary<string, List<string>> dimensions = null, Dictionary<string, List<int>> actorContext = null
            , NotificationContextDto notificationContext = null)
        {
            // A blank trigger means no movement was requested. It counts as success with no state
            // change and makes no call to the router.
            if (string.IsNullOrWhiteSpace(trigger))
                return new EntityStateTransitionResponseDto { IsSuccess = true, IsEntityStateChanged = false };

            var transitionRequest = new EntityStateTransitionRequestDto
            {
                Dimensions = dimensions,
                Entity = new StatefulEntityDto
                {
                    EntityId = entityId,
                    ModuleId = moduleId,
                    CurrentState = currentEntityState
                },
                User = new UserContextDto { UserId = userId, Roles = userMimetoRoles },
                Trigger = trigger,
                Comments = comments,
                StaticActors = new Dictionary<string, List<int>>
                {
                    { "Creator", new List<int> { createdBy } }
                },
                ActorContext = actorContext,
                ActionsTaken = actionsTaken,
                NotificationContext = notificationContext
            };

            var responseDto = await ExecuteTransitionAsync(orgId, transitionRequest).ConfigureAwait(false);
            // A null result means the router answered 404, for example when no workflow exists. It
            // is reported through the shared response as an error without a message.
            if (responseDto == null)
            {
                response.Status = ResponseStatus.Error;
                return new EntityStateTransitionResponseDto { IsSuccess = false, IsEntityStateChanged = false };
            }

            if (!responseDto.IsSuccess)
            {
                // Approval error codes are only mapped for validation errors whose outcome is
                // ApprovalActionFormRequired. They match the router's message text exactly, so any
                // rewording upstream silently stops setting ErrorCode while Status and Message are
                // still set.
                if (responseDto.ResultType == TransitionResultType.ValidationFailed
                    && responseDto.Outcome is not null and TransitionOutcome.ApprovalActionFormRequired
                    && !string.IsNullOrWhiteSpace(responseDto.ErrorMessage))
                {
                    // Map known approval errors to structured error codes so the frontend can distinguish
                    // approver-identity and double-approval errors without relying on the message string.
                    if (responseDto.ErrorMessage == "Self-approval is not permitted on this transition")
                        response.ErrorCode = ErrorCode.InvalidApprover;
                    else if (responseDto.ErrorMessage == "User has already acted on this approval instance")
                        response.ErrorCode = ErrorCode.DuplicateApproverResponse;
                }

                response.Status = ResponseStatus.Error;
                response.Message = responseDto.ErrorMessage;
                // A failure leaves IsEntityStateChanged at its default. Callers should rely on
                // IsSuccess, not on that flag, for failed transitions.
                return new EntityStateTransitionResponseDto { IsSuccess = false };
            }

            var result = new EntityStateTransitionResponseDto
            {
                IsSuccess = true,
                IsEntityStateChanged = true,
                NewState = responseDto.NewState,
                NewStateTypeId = responseDto.NewStateTypeId,
                NextUiScreen = responseDto.NextUiScreen,
                Notifications = responseDto.Notifications,
                ApprovalProgress = responseDto.ApprovalProgress,
                Outcome = responseDto.Outcome,
                ResultType = responseDto.ResultType,
                ErrorMessage = responseDto.ErrorMessage,
                RecordedAction = responseDto.RecordedAction,
                EnforceGeoFence = responseDto.EnforceGeoFence,
                NotificationContext = responseDto.NotificationContext
            };

            // When the approval is still in-flight, surface the intermediate state so the module can
            // display / filter items that are awaiting approval (but are not yet in the terminal state).
            if (result.Outcome == TransitionOutcome.AdvanceToIntermediateState)
            {
                // Overrides the terminal state reported by the router with the intermediate
                // approval state. ApprovalProgress is assumed present for this outcome. If it were
                // null, the state name becomes null and the next line throws.
                result.NewState = result.ApprovalProgress?.IntermediateState;
                result.NewStateTypeId = result.ApprovalProgress!.IntermediateStateTypeId;
            }

            return result;
        }

        /// <summary>
        /// Executes the transition asynchronous.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="transitionRequest">The transition request.</param>
        /// <returns></returns>
        /// <exception cref="IncidentReporter.DAL.Exceptions.UpstreamServiceException">An unexpected error occurred.</exception>
        private async Task<EntityStateTransitionResponseDto> ExecuteTransitionAsync(int organisationId, EntityStateTransitionRequestDto transitionRequest)
        {
            string endpoint = ConfigurationManager.AppSettings["EXECUTE_WORKFLOW_STATE_TRANSITION"];
            // The endpoint template must use only the {0} placeholder, for the organisation. Extra
            // placeholders would make string.Format throw.
            var url = string.Format(endpoint, organisationId);

            var executeTransitionHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, transitionRequest, true).ConfigureAwait(false);

            // Error mapping for the router: 404 becomes null, 400 becomes a validation-error
            // result carrying the router's message, and any other non-success status throws
            // UpstreamServiceException.
            if (executeTransitionHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (executeTransitionHttpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(executeTransitionHttpResponse).ConfigureAwait(false);
                return new EntityStateTransitionResponseDto { IsSuccess = false, IsEntityStateChanged = false, ResultType = TransitionResultType.ValidationFailed, ErrorMessage = errorResponse.Message };
            }

            if (!executeTransitionHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            // Only the Data payload is returned. The envelope's status and message are dropped on
            // success.
            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<EntityStateTransitionResponseDto>>(executeTransitionHttpResponse).ConfigureAwait(false);

            return apiResponse.Data;
        }

        /// <summary>
        /// Gets the transitions that can be carried out on a given entity.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="availableTransitionsRequest">The available entity transitions details.</param>
        /// <returns></returns>
        /// <exception cref="IncidentReporter.DAL.Exceptions.UpstreamServiceException">An unexpected error occurred.</exception>
        public async Task<GetAvailableEntityTransitionsResponseDto> GetAvailableTransitionsAsync(int organisationId, int moduleId, GetAvailableEntityTransitionsRequestDto availableTransitionsRequest)
        {
            string endpoint = ConfigurationManager.AppSettings["GET_AVAILABLE_WORKFLOW_ENTITY_TRANSITIONS"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var availableTransitionsHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, availableTransitionsRequest, true).ConfigureAwait(false);

            if (availableTransitionsHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (availableTransitionsHttpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(availableTransitionsHttpResponse).ConfigureAwait(false);
                return new GetAvailableEntityTransitionsResponseDto { IsSuccess = false, ErrorMessage = errorResponse.Message };
            }

            if (!availableTransitionsHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<GetAvailableEntityTransitionsResponseDto>>(availableTransitionsHttpResponse).ConfigureAwait(false);
            // The router's payload does not carry the success flag, so it is set here for callers.
            // This assumes Data is non-null on a 2xx response.
            apiResponse.Data.IsSuccess = true;
            return apiResponse.Data;
        }

        /// <summary>
        /// Gets the startable states for an entity.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="request">The startable states request details.</param>
        /// <returns></returns>
        /// <exception cref="IncidentReporter.DAL.Exceptions.UpstreamServiceException">An unexpected error occurred.</exception>
        public async Task<GetStartableStatesResponseDto> GetStartableWorkflowStatesAsync(int organisationId, int moduleId, GetStartableStatesRequestDto request)
        {
            string endpoint = ConfigurationManager.AppSettings["GET_STARTABLE_WORKFLOW_STATES"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var startableStateHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, request, true).ConfigureAwait(false);

            if (startableStateHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (startableStateHttpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(startableStateHttpResponse).ConfigureAwait(false);
                return new GetStartableStatesResponseDto { IsSuccess = false, ErrorMessage = errorResponse.Message };
            }

            if (!startableStateHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<List<GetWorkflowStateResponseDto>>>(startableStateHttpResponse).ConfigureAwait(false);
            return new GetStartableStatesResponseDto { IsSuccess = true, Data = apiResponse.Data };
        }

        /// <summary>
        /// Gets the state types for the module.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <returns></returns>
        /// <exception cref="IncidentReporter.DAL.Exceptions.UpstreamServiceException">An unexpected error occurred.</exception>
        public async Task<List<WorkflowStateTypeDto>> GetStateTypesAsync(int orgId, int moduleId)
        {
            string endpoint = ConfigurationManager.AppSettings["GET_WORKFLOW_STATE_TYPES"];
            var url = string.Format(endpoint, orgId, moduleId);

            var stateTypesHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Get, null, null, false).ConfigureAwait(false);

            if (stateTypesHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (!stateTypesHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<List<WorkflowStateTypeDto>>>(stateTypesHttpResponse).ConfigureAwait(false);
            return apiResponse.Data;
        }

        /// <summary>
        /// Deletes a state type by Id.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="typeId">The type identifier.</param>
        /// <returns></returns>
        /// <exception cref="IncidentReporter.DAL.Exceptions.UpstreamServiceException">An unexpected error occurred.</exception>
        public async Task<bool> DeleteStateTypeAsync(int orgId, int moduleId, int typeId)
        {
            string endpoint = ConfigurationManager.AppSettings["DELETE_WORKFLOW_STATE_TYPE"];
            var url = string.Format(endpoint, orgId, moduleId, typeId);

            var deleteStateTypeHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Delete, null, null, false).ConfigureAwait(false);

            // A missing state type is reported as false rather than as an error. Other failures
            // throw.
            if (deleteStateTypeHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return false;

            if (!deleteStateTypeHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<bool>>(deleteStateTypeHttpResponse).ConfigureAwait(false);
            return apiResponse.Data;
        }

        /// <summary>
        /// Creates the workflow for the module via the State Router.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="request">The create workflow request.</param>
        /// <returns></returns>
        public async Task<EntityWorkflowCreateResponseDto> CreateWorkflowAsync(int organisationId, int moduleId, CreateEntityWorkflowRequestDto request)
        {
            string endpoint = ConfigurationManager.AppSettings["CREATE_WORKFLOW"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var createWorkflowHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, request, true).ConfigureAwait(false);

            // On failure the error body is deserialized first. The method only returns early if
            // the envelope status is not Success. A non-2xx reply whose envelope still reports
            // Success falls through and is read again as a normal result.
            if (!createWorkflowHttpResponse.IsSuccessStatusCode)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(createWorkflowHttpResponse).ConfigureAwait(false);

                if (errorResponse.Status != EntityWorkflowStateResponseStatus.Success)
                {
                    return new EntityWorkflowCreateResponseDto { Message = errorResponse.Message, Errors = errorResponse.Errors};
                }
            }

             var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<CreateWorkflowResponseDto>>(createWorkflowHttpResponse).ConfigureAwait(false);
            return new EntityWorkflowCreateResponseDto
            {
                Message = apiResponse.Message,
                Result = apiResponse.Data
            };

        }

        /// <summary>
        /// Updates the workflow for the module via the State Router.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="request">The create workflow request.</param>
        /// <returns></returns>
        public async Task<EntityWorkflowCreateResponseDto> UpdateWorkflowAsync(int organisationId, int moduleId, CreateEntityWorkflowRequestDto request)
        {
            string endpoint = ConfigurationManager.AppSettings["UPDATE_WORKFLOW"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var updateWorkflowHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Put, null, request, true).ConfigureAwait(false);

            // Uses the same failure handling as CreateWorkflowAsync: the method only returns early
            // when the error envelope itself reports a non-Success status.
            if (!updateWorkflowHttpResponse.IsSuccessStatusCode)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(updateWorkflowHttpResponse).ConfigureAwait(false);

                if (errorResponse.Status != EntityWorkflowStateResponseStatus.Success)
                {
                    return new EntityWorkflowCreateResponseDto { Message = errorResponse.Message, Errors = errorResponse.Errors };
                }
            }

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<CreateWorkflowResponseDto>>(updateWorkflowHttpResponse).ConfigureAwait(false);
            return new EntityWorkflowCreateResponseDto
            {
                Message = apiResponse.Message,
                Result = apiResponse.Data
            };
        }

        /// <summary>
        /// Delete the workflow for the module via the State Router.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <returns></returns>
        public async Task<EntityWorkflowResponseDto<bool>> DeleteWorkflowAsync(int organisationId, int moduleId, Dictionary<string, string> dimensions = null)
        {
            string endpoint = ConfigurationManager.AppSettings["DELETE_WORKFLOW"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var deleteWorkflowHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Delete, null, dimensions, true).ConfigureAwait(false);

            // Dimensions are sent as the body of a DELETE so the router can pick which category's
            // workflow to remove. Failure handling matches the other definition calls.
            if (!deleteWorkflowHttpResponse.IsSuccessStatusCode)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(deleteWorkflowHttpResponse).ConfigureAwait(false);

                if (errorResponse.Status != EntityWorkflowStateResponseStatus.Success)
                {
                    return new EntityWorkflowResponseDto<bool> { Data = false, Message = errorResponse.Message, Errors = errorResponse.Errors };
                }
            }

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<bool>>(deleteWorkflowHttpResponse).ConfigureAwait(false);
            return new EntityWorkflowResponseDto<bool>
            {
                Message = apiResponse.Message,
                Data = apiResponse.Data
            };
        }

        /// <summary>
        /// Creates the state types for the module via the State Router.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="request">The create state types request.</param>
        /// <returns></returns>
        public async Task<CreateWorkflowStateTypeResponseDto> CreateStateTypesAsync(int organisationId, int moduleId, CreateWorkflowStateTypeRouterRequestDto request)
        {
            string endpoint = ConfigurationManager.AppSettings["CREATE_WORKFLOW_STATE_TYPES"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var stateTypesHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, request, true).ConfigureAwait(false);

            // On success the result maps state type names to the ids the router assigned.
            if (!stateTypesHttpResponse.IsSuccessStatusCode)
            {
                var errorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<int>>(stateTypesHttpResponse).ConfigureAwait(false);

                if (errorResponse.Status != EntityWorkflowStateResponseStatus.Success)
                {
                    return new CreateWorkflowStateTypeResponseDto { Message = errorResponse.Message, Errors = errorResponse.Errors };
                }
            }

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<Dictionary<string, int>>>(stateTypesHttpResponse).ConfigureAwait(false);
            return new CreateWorkflowStateTypeResponseDto
            {
                Message = apiResponse.Message,
                Result = apiResponse.Data
            };
        }

        /// <summary>
        /// Gets the workflow definition from the State Router for execution planning.
        /// </summary>
        /// <param name="organisationId">The organisation identifier.</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="dimensions">Optional dimension filters (e.g. CategoryTypeId).</param>
        /// <returns>The workflow definition DTO, or null if not found.</returns>
        public async Task<GetWorkflowResponseDto> GetWorkflowAsync(int organisationId, int moduleId, Dictionary<string, string> dimensions = null)
        {
            string endpoint = ConfigurationManager.AppSettings["GET_WORKFLOW_DEFINITION"];
            var url = string.Format(endpoint, organisationId, moduleId);

            // This is a POST rather than a GET so the optional dimension filters can travel in the
            // body.
            var definitionHttpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, dimensions, true).ConfigureAwait(false);

            if (definitionHttpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (!definitionHttpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<GetWorkflowResponseDto>>(definitionHttpResponse).ConfigureAwait(false);
            return apiResponse.Data;
        }

        /// <summary>
        /// Gets the static actor keys available for use as ApprovalStaticActorKey on approval transitions.
        /// </summary>
        public async Task<List<string>> GetStaticActorKeysAsync()
        {
            string endpoint = ConfigurationManager.AppSettings["GET_STATIC_ACTOR_KEYS"];

            // The endpoint setting takes no organisation or module placeholders, so it is appended
            // to the base URL unformatted.
            var httpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + endpoint}", HttpMethod.Get, null, null, false).ConfigureAwait(false);

            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (!httpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<List<string>>>(httpResponse).ConfigureAwait(false);
            return apiResponse.Data;
        }

        /// <summary>
        /// Gets the notification targets for the ApprovalStaticActorKey values in the module's workflow definition.
        /// </summary>
        public async Task<List<string>> GetStaticActorNotificationTargetsAsync(int organisationId, int moduleId, Dictionary<string, string> dimensions = null)
        {
            string endpoint = ConfigurationManager.AppSettings["GET_STATIC_ACTOR_NOTIFICATION_TARGETS"];
            var url = string.Format(endpoint, organisationId, moduleId);

            var httpResponse = await HttpRequestHelper.SendRequestAsync(
                $"{_baseWorkflowStateRouterApiUrl + url}", HttpMethod.Post, null, dimensions, true).ConfigureAwait(false);

            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (!httpResponse.IsSuccessStatusCode)
                throw new UpstreamServiceException("An unexpected error occurred.");

            var apiResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<EntityWorkflowStateResponseDto<List<string>>>(httpResponse).ConfigureAwait(false);
            return apiResponse.Data;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Builds workflow dimensions from a single category ID.
        /// Passed to module status change endpoints so the state router can select the correct state machine.
        /// </summary>
        public static Dictionary<string, List<string>> GetWorkflowDimensions(int categoryId)
        {
            // Category ids are sent as strings under "CategoryTypeId", the dimension the router
            // uses to choose the state machine. Example: 42 becomes { "CategoryTypeId": ["42"] }.
            return new Dictionary<string, List<string>>
            {
                { "CategoryTypeId", new List<string> { $"{categoryId}" } }
            };
        }

        /// <summary>
        /// Builds workflow dimensions from a list of category IDs.
        /// </summary>
        public static Dictionary<string, List<string>> GetWorkflowDimensions(List<int> categoryIds)
        {
            // The order and duplicates of categoryIds are kept as given. An empty list sends an
            // empty dimension value, and a null list throws.
            return new Dictionary<string, List<string>>
            {
                { "CategoryTypeId", categoryIds.Select(c => c.ToString()).ToList() }
            };
        }

        /// <summary>
        /// Resolves the numeric user ID for a given actor key.
        /// "Creator" maps to the entity's creator. Other keys are resolved from the most recent
        /// matching entry in the ActionsTaken list of the action checks JSON.
        /// </summary>
        public static int GetStaticActorUserId(string staticActorKey, int createdById, JToken actionChecks)
        {
            // "Creator" is checked first and ignores case, so it resolves even when actionChecks
            // is null or malformed.
            if (string.Equals(staticActorKey, "Creator", StringComparison.OrdinalIgnoreCase))
                return createdById;

            // A blank key or absent JSON resolves to 0 instead of throwing.
            if (string.IsNullOrWhiteSpace(staticActorKey) || actionChecks == null)
                return 0;

            // The action checks may arrive as a JSON string holding serialized JSON. It is parsed
            // once more here, and unparseable text resolves to 0 rather than failing the caller.
            if (actionChecks.Type == JTokenType.String)
            {
                try { actionChecks = JToken.Parse((string)actionChecks); }
                catch (Exception) { return 0; }
            }

            // Only an object with an ActionsTaken array can resolve a user. Any other shape
            // resolves to 0.
            if (actionChecks is not JObject actionChecksObj)
                return 0;

            if (actionChecksObj["ActionsTaken"] is not JArray actionsTaken)
                return 0;

            // Picks the latest entry whose StateName equals the key, ignoring case. Entries
            // without ActedOn convert to a null DateTime and sort after every dated entry, so a
            // dated action always wins over an undated one. Example: entries for "Review" by user
            // 7 at 09:00 and user 12 at 11:00 resolve to 12.
            var matching = actionsTaken
                .Where(x => string.Equals((string)x["StateName"], staticActorKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => (DateTime?)x["ActedOn"])
                .FirstOrDefault();

            // Returns 0 when nothing matched or the matching entry has no UserId, so callers must
            // treat 0 as "unresolved" rather than as a real user.
            return (int?)matching?["UserId"] ?? 0;
        }

        /// <summary>
        /// Resolves the effective notification user ID: uses NotifyUserId directly when set,
        /// otherwise resolves from StaticActorKey via prior ActionsTaken.
        /// </summary>
        public static int? ResolveNotifyUserId(WorkflowTransitionNotificationDto notification, int createdById, JToken actionChecks)
        {
            // An explicit NotifyUserId always takes precedence, even if StaticActorKey is also
            // set.
            if (notification.NotifyUserId.HasValue)
                return notification.NotifyUserId;

            if (string.IsNullOrWhiteSpace(notification.StaticActorKey))
                return null;

            int userId = GetStaticActorUserId(notification.StaticActorKey, createdById, actionChecks);
            // Turns the 0 sentinel from GetStaticActorUserId into null, so callers get "no
            // recipient" instead of user 0.
            return userId > 0 ? userId : (int?)null;
        }
        #endregion
    }
}

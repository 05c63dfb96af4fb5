/*
 * Wraps each state-type and workflow operation of EntityStateWorkflowHandler in a BaseResponse for
 * the API layer. Every public method follows the same shape. The response starts as Fail, and a
 * fresh handler is created and awaited. Its outcome is then mapped onto Status, Message and Data.
 * Any exception becomes Error with a generic message and is passed to LogError along with the
 * method name. The only state kept between calls is the RequestParams given to the constructor,
 * which the create and update workflow methods read to fill CreatedBy.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.BLL
{
    public class WorkflowsBll : BaseBLL
    {
        /// <summary>
        /// Set once per instance and read only by CreateWorkflowAsync and UpdateWorkflowAsync,
        /// where CurentUserId becomes the payload's CreatedBy.
        /// </summary>
        private RequestParams _currentUserDetails;
        public WorkflowsBll(RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
        }

        public async Task<BaseResponse> GetStateTypesAsync(int orgId, int moduleId)
        {
            // Starting as Fail lets the not-found branch below set just a message and return.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgAssetIcons = await new EntityStateWorkflowHandler().GetStateTypesAsync(orgId, moduleId);
                // A null reply is the only Fail case; any non-null value, even an empty
                // collection, is returned as Success with the value in Data.
                if (orgAssetIcons == null)
                {
                    response.Message = "State types not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully fetched state types.";
                response.Data = orgAssetIcons;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetStateTypesAsync));
            }

            // Reached only when the try block threw, so this response always carries Error.
            return response;
        }

        public async Task<BaseResponse> CreateStateTypesAsync(int orgId, int moduleId, CreateWorkflowStateTypeRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                // orgId and moduleId go into the payload and are also passed to the handler as
                // separate arguments; only Names is taken from the request.
                var payload = new CreateWorkflowStateTypeRouterRequestDto
                {
                    OrganisationId = orgId,
                    ModuleId = moduleId,
                    Names = request.Names
                };

                // No Message is set on success; Data holds whatever the handler returned.
                response.Data = await new EntityStateWorkflowHandler().CreateStateTypesAsync(orgId, moduleId, payload);
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateStateTypesAsync));
            }

            return response;
        }

        public async Task<BaseResponse> DeleteStateTypeAsync(int orgId, int moduleId, int typeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await new EntityStateWorkflowHandler().DeleteStateTypeAsync(orgId, moduleId, typeId);
                // A false reply maps to Fail with a not-found message; true gives Success with no
                // Data.
                if (!result)
                {
                    response.Message = "State type not found.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Successfully deleted state type.";
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteStateTypeAsync));
            }

            return response;
        }



        public async Task<BaseResponse> CreateWorkflowAsync(int orgId, int moduleId, CreateWorkflowRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only Transitions, Discriminators and States come from the request; CreatedBy
                // comes from the stored user details rather than from the caller's body.
                var payload = new CreateEntityWorkflowRequestDto
                {
                    Transitions = request.Transitions,
                    Discriminators = request.Discriminators,
                    States = request.States,
                    CreatedBy = _currentUserDetails.CurentUserId
                };

                // If the handler returned null, reading Result below would throw, and the call
                // would end in the catch as Error.
                var createResult = await new EntityStateWorkflowHandler().CreateWorkflowAsync(orgId, moduleId, payload);
                response.Data = createResult;
                // As on update: a workflow the State Router refused (no Result) answers Fail.
                response.Status = createResult.Result != null ? ResponseStatus.Success : ResponseStatus.Fail;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateWorkflowAsync));
            }
            
            return response;
        }

        public async Task<BaseResponse> UpdateWorkflowAsync(int orgId, int moduleId, CreateWorkflowRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Built exactly as on create, including CreatedBy, so an update records the
                // current user in the same field.
                var payload = new CreateEntityWorkflowRequestDto
                {
                    Transitions = request.Transitions,
                    Discriminators = request.Discriminators,
                    States = request.States,
                    CreatedBy = _currentUserDetails.CurentUserId
                };

                var updateResult = await new EntityStateWorkflowHandler().UpdateWorkflowAsync(orgId, moduleId, payload);

               
                    response.Data = updateResult;
                    // Status depends only on whether the handler's Result is null: non-null gives
                    // Success, null gives Fail. Data is set in both cases, so callers still
                    // get the handler's full reply when the workflow is missing. No message is set
                    // on either path.
                    response.Status = updateResult.Result != null ? ResponseStatus.Success : ResponseStatus.Fail;
              
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateWorkflowAsync));
            }

             return response;
        }

        public async Task<BaseResponse> DeleteWorkflowAsync(int orgId, int moduleId, Dictionary<string, string> dimensions = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                // dimensions is forwarded as given and is null when omitted. Any reply that does
                // not throw counts as Success and is stored in Data unchanged.
                response.Data = await new EntityStateWorkflowHandler().DeleteWorkflowAsync(orgId, moduleId,dimensions);
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteWorkflowAsync));
            }
            
             return response;
        }


        public async Task<BaseResponse> GetWorkflowAsync(int orgId, int moduleId, EntityWorkflowDimensionsDictionaryDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null request throws when Dimensions is read, and the call ends in the catch as
                // Error.
                var flowDefinition = await new EntityStateWorkflowHandler().GetWorkflowAsync(orgId, moduleId, request.Dimensions);
                // A missing definition is not a failure here. Only Message differs, and Data is
                // left unset, so callers must inspect Data rather than Status to detect that no
                // workflow exists.
                if(flowDefinition == null) { 
                    response.Message = "Unable to find any workflow definition";
                }
                else
                {
                    response.Data = flowDefinition;
                    response.Message = "Successfully fetched workflow definition";
                }
                // Applied on both branches, so a lookup that does not throw always reports
                // Success.
                response.Status = ResponseStatus.Success;

                
                return response;
            }
            catch (Exception ex)
            {
                // Same handling as every other method: the exception detail goes only to LogError,
                // and the caller sees the generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetWorkflowAsync));
            }

            return response;
        }


    }
}

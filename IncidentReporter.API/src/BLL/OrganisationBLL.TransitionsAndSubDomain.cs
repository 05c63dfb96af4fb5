/*
 * Two organisation operations, each wrapped in try/catch so that any exception becomes an Error
 * response with a generic message and is logged. Getting transitions collects the caller's role
 * ids for the organisation, the entity's workflow dimensions and the parsed action checks. It
 * passes them to the workflow handler and maps the handler's outcome onto the response. Subdomain
 * validation normalises the input, looks up the organisation and, if found, reads its captcha
 * flags.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.Organisations;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Builds the request for the state machine from the current user, the organisation and the
        /// entity. A null handler result gives Error, a failed result gives Fail with the handler's
        /// message, and success returns the available actions as Data.
        /// </summary>
        public async Task<BaseResponse> GetEntityStateAvailableTransitionsAsync(int orgId, int moduleId, GetAvailableTransitionsRequestDto request)
        {
            BaseResponse _baseResponse = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // get the user account role
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(mimetoRole => mimetoRole.MimetoRoleId != null).Select(mimetoRole => mimetoRole.MimetoRoleId.Value).ToList();

                // fetch the entity properties
                var dimensions = await GetWorkflowDimensionsDataFromEntityAsync(orgId, moduleId, request.EntityId);

                // Turns the request's raw action-taken check into the ActionsTaken form that the
                // handler request expects.
                var actionsTakenCheck = ActionChecksHelper.ExtractActionsTaken(request.ActionTakenCheck);

                // Call the state machine engine
                var workflowHandler = new EntityStateWorkflowHandler();
                var result = await workflowHandler.GetAvailableTransitionsAsync(orgId, moduleId, new GetAvailableEntityTransitionsRequestDto
                {
                    Dimensions = dimensions,
                    CurrentEntityState = request.CurrentEntityState,
                    User = new UserContextDto
                    {
                        UserId = _currentUserDetails.CurentUserId,
                        Roles = mimetoRoles
                    },
                    EntityId = request.EntityId,
                    ActorContext = request.ActorContext,
                    StaticActors = request.StaticActors,
                    ActionsTaken = actionsTakenCheck
                });

                // A null result is reported as Error, not Fail, so callers can tell a missing
                // configuration apart from a rejected transition.
                if (result == null)
                {
                    _baseResponse.Message = "Unable to find any transitions for the given organisation and module";
                    _baseResponse.Status = ResponseStatus.Error;
                    return _baseResponse;
                }

                if (result.IsSuccess)
                {
                    _baseResponse.Status = ResponseStatus.Success;
                    _baseResponse.Data = result.AvailableActions;
                }
                else
                {
                    // The handler's own error text is passed through unchanged to the caller.
                    _baseResponse.Message = result.ErrorMessage;
                    _baseResponse.Status = ResponseStatus.Fail;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEntityStateAvailableTransitionsAsync");
                _baseResponse.Message = "An unexpected error occurred.";
                _baseResponse.Status = ResponseStatus.Error;
            }
            return _baseResponse;
        }

        /// <summary>
        /// An unknown subdomain still returns Success, with IsValid false and the organisation
        /// fields null. Only a blank subdomain or an exception produces Error.
        /// </summary>
        public async Task<BaseResponse> ValidateSubDomainAsync(ValidateSubDomainRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Trimming and lowercasing make the lookup case-insensitive: " Acme " becomes
                // "acme". A null request or a null SubDomain yields null here.
                var subDomain = request?.SubDomain?.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(subDomain))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "SubDomain is required";
                    // Only this branch sets an explicit HTTP status code. The exception path
                    // leaves HttpStatusCode unset.
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var organisation = await _repo.GetOrganisationIdBySubDomainAsync(subDomain);
                var isValid = organisation != null;
                var isCaptchaRequiredForPortal = false;
                var isCaptchaRequiredForApp = false;
                if (isValid)
                {
                    // This reads organisation.Id.Value, so it depends on a found organisation
                    // having an Id.
                    var settings = await _repo.GetOrganisationSettings(organisation.Id.Value);
                    // A missing settings record or missing AdditionalSettings leaves both captcha
                    // flags false.
                    isCaptchaRequiredForPortal = settings?.AdditionalSettings?.IsCaptchaRequiredForPortal ?? false;
                    isCaptchaRequiredForApp = settings?.AdditionalSettings?.IsCaptchaRequiredForApp ?? false;
                }

                response.Status = ResponseStatus.Success;
                // The echoed SubDomain is the normalised value, not the caller's original input.
                response.Data = new ValidateSubDomainResponseDto
                {
                    Id = organisation?.Id,
                    OrganisationName = organisation?.OrganisationName,
                    OrganisationBanner = organisation?.OrganisationBanner,
                    SubDomain = subDomain,
                    IsValid = isValid,
                    IsCaptchaRequiredForPortal = isCaptchaRequiredForPortal,
                    IsCaptchaRequiredForApp = isCaptchaRequiredForApp
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "ValidateSubDomainAsync");
            }
            return response;
        }
    }
}

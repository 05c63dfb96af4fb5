/*
 * Returns the language list for an organisation, falling back to the default languages when no
 * organisation id is given or the organisation's settings hold none. Errors are reported through
 * the response status and message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        public async Task<BaseResponse> GetLanguages(int? orgId)
        {
            // Starts as Fail, and stays Fail with no data if the resolved list ends up empty.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Fetch org languages if organisationId sent. Else fetch default languages
                List<LanguagesDBO> languages = new List<LanguagesDBO>();
                if (orgId == null)
                {
                    languages = GetDefaultLanguages();

                }
                else
                {
                    // Ids of zero or below are rejected before any repository call, with the same
                    // message as an unknown organisation.
                    if (orgId.Value <= 0)
                    {
                        response.Message = "No Organisation found for given orgId";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    var organisationDBO = await _repo.GetOrgById(orgId.Value);
                    if (organisationDBO == null)
                    {
                        response.Message = "No Organisation found for given orgId";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    var organisationSettings = await _repo.GetOrganisationSettings(orgId.Value);
                    // Missing settings or additional settings yield null here, which the next
                    // check treats like an empty list.
                    languages = organisationSettings?.AdditionalSettings?.Languages;
                    if (languages == null || languages.Count == 0)
                    {
                        languages = GetDefaultLanguages();
                    }
                }

                if (languages.Count > 0)
                {
                    response.Data = new BaseResponseData() { Languages = languages };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Exception detail goes only to the log; the caller gets a generic message.
                LogError(ex, null, nameof(GetLanguages));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}

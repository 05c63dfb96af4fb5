/*
 * Checks that an organisation exists before answering a permit-to-work save request: a null lookup
 * yields a not-found response, otherwise an OK response carrying the permit that was passed in.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// BLL class for managing Permit to Work
    /// </summary>
    public sealed partial class PtwBLL : BaseBLL
    {
        public async Task<BaseResponse> SavePermitToWork(PermitToWorkDBO permitToWork, int orgId, int ptwId)
        {
            var organisation = await Store.GetOrgById(orgId);
            // A missing organisation ends the call here with status 404, and the permit is not
            // included in the response.
            if (organisation == null)
            {
                return new BaseResponse
                {
                    Status = (int)HttpStatusCode.NotFound,
                    Message = "Organisation not found",
                };
            }

            // The body is the same permit object the caller supplied, returned with status 200.
            return new BaseResponse
            {
                Status = (int)HttpStatusCode.OK,
                Message = "Permit saved",
                Body = permitToWork,
            };
        }
    }
}

/*
 * Serves one organisation's PPE Issuance V2 records over HTTP, with every route nested under
 * Organisations/{orgId}/PpeIssuanceV2. Each action follows the same path: routing binds orgId, any
 * record id and any JSON body, and the action declares the same token, module-permission and
 * organisation-access attributes. It then builds a fresh PpeIssuanceV2Bll from the stored
 * connection string and CurrentUserDetails, awaits one matching business call and returns its
 * BaseResponse unchanged. The only state the actions share is the connection string set in the
 * constructor.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// PpeIssuanceV2Controller.
    /// </summary>
    public class PpeIssuanceV2Controller : BaseController
    {
        /// <summary>
        /// Set once per controller instance and handed to every business object the actions create;
        /// it is readonly, so no action can swap the database mid-request.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructor of PpeIssuanceV2Controller.
        /// </summary>
        public PpeIssuanceV2Controller()
        {
            // Read in the constructor, so the configuration lookup has already happened before any
            // action runs on this instance.
            this._connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create PpeIssuanceV2.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> CreatePpeIssuanceV2Async(int orgId, [FromBody] CreatePpeIssuanceV2RequestDto request)
        {
            // No business object is kept in a field; each action builds its own and passes
            // CurrentUserDetails as read at that moment.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // The route orgId and the body are forwarded untouched; if the body is empty, Web API
            // binds request as null, and that null reaches the business layer as is.
            return await ppeIssuanceV2Bll.CreatePpeIssuanceV2Async(orgId, request);
        }

        /// <summary>
        /// Update PpeIssuanceV2.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="ppeIssuanceV2Id"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/{ppeIssuanceV2Id}")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> UpdatePpeIssuanceV2Async(int orgId, int ppeIssuanceV2Id, [FromBody] UpdatePpeIssuanceV2RequestDto request)
        {
            // This template is shared with the get and delete actions, and only the HTTP verb (PUT
            // here) decides which of the three runs; its permission attribute declares Create = 2,
            // the same flag as the create action.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // Both the organisation and the record to change come from the route, not from the
            // body, so the DTO carries only the new field values the business layer reads.
            return await ppeIssuanceV2Bll.UpdatePpeIssuanceV2Async(orgId, ppeIssuanceV2Id, request);
        }

        /// <summary>
        /// Get PpeIssuanceV2 Details By Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="ppeIssuanceV2Id"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/{ppeIssuanceV2Id}")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> GetPpeIssuanceV2DetailsById(int orgId, int ppeIssuanceV2Id)
        {
            // Guarded by Read = 2 rather than Create, so users who can only read can still reach
            // this GET.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // Whatever the business layer returns for this orgId and id pair, including its
            // not-found handling, is passed straight back.
            return await ppeIssuanceV2Bll.GetPpeIssuanceV2DetailsByIdAsync(orgId, ppeIssuanceV2Id);
        }

        /// <summary>
        /// Get List of All PpeIssuanceV2 Details.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/All")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> GetAllPpeIssuanceV2(int orgId, [FromBody] PpeIssuanceV2FilterParamDto filter)
        {
            // The listing is a POST on the fixed All segment so the filter can travel in the body;
            // it does not clash with the {ppeIssuanceV2Id} template, which has no POST action.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // filter may be null when no body is sent; how that case is handled is decided by
            // GetAllPpeIssuanceV2.
            return await ppeIssuanceV2Bll.GetAllPpeIssuanceV2(orgId, filter);
        }

        /// <summary>
        /// Delete PpeIssuanceV2.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="ppeIssuanceV2Id"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/{ppeIssuanceV2Id}")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> DeletePpeIssuanceV2Async(int orgId, int ppeIssuanceV2Id)
        {
            // The permission attribute for this DELETE declares Update = 2, so the access check
            // uses the update flag.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // Only the two route ids are forwarded; there is no body, and the result of the
            // removal is whatever BaseResponse the business call builds.
            return await ppeIssuanceV2Bll.DeletePpeIssuanceV2Async(orgId, ppeIssuanceV2Id);
        }

        /// <summary>
        /// Export PpeIssuanceV2 Details List.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/Export")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> ExportPpeIssuanceV2Async(int orgId, [FromBody] PpeIssuanceV2FilterParamDto filter)
        {
            // Uses the same filter DTO as the All listing, so one filter shape drives both the
            // on-screen list and the export.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // Returned content and format come from ExportPpeIssuanceV2Async; this action adds
            // nothing to the response.
            return await ppeIssuanceV2Bll.ExportPpeIssuanceV2Async(orgId, filter);
        }

        /// <summary>
        /// Export To Pdf.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="ppeIssuanceV2Id"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/PpeIssuanceV2/{ppeIssuanceV2Id}/Export")]
        [MimetoAuthorise(ModuleName = "PPE Issuance V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeIssuanceV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> ExportPpeIssuanceV2PDFAsync(int orgId, int ppeIssuanceV2Id)
        {
            // Single-record export is a GET with no body, told apart from the list export by verb
            // and by the extra id segment before Export.
            PpeIssuanceV2Bll ppeIssuanceV2Bll = new PpeIssuanceV2Bll(this._connectionString, this.CurrentUserDetails);
            // Forwards both route ids to the business PDF export and returns its response
            // unchanged.
            return await ppeIssuanceV2Bll.ExportPpeIssuanceV2PDFAsync(orgId, ppeIssuanceV2Id);
        }
    }
}

/*
 * Serves one organisation's Safety Committee Meeting records over HTTP, under
 * Organisations/{orgId}/SafetyCommitteeMeeting, with create, update, get by id, filtered list,
 * delete, filtered export and single-record export actions. Every action carries the same token,
 * module-permission and organisation-access attributes, then builds a new
 * SafetyCommitteeMeetingBll from the stored connection string and CurrentUserDetails. It awaits
 * one business call and returns that BaseResponse as is, so status codes, validation and payload
 * are all settled in the business layer. The actions share no state beyond the connection string,
 * and no call order between them is required by this class.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyCommitteeMeeting;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// SafetyCommitteeMeetingController.
    /// </summary>
    public class SafetyCommitteeMeetingController : BaseController
    {
        /// <summary>
        /// Holds the configured connection string for the lifetime of the controller; every
        /// business object created here receives this same value.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructor of SafetyCommitteeMeetingController.
        /// </summary>
        public SafetyCommitteeMeetingController()
        {
            // Looked up under CONNECTION_STRING during construction, before routing hands any
            // request to an action.
            this._connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create SafetyCommitteeMeeting.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> CreateSafetyCommitteeMeetingAsync(int orgId, [FromBody] CreateSafetyCommitteeMeetingRequestDto request)
        {
            // A new business object per action means the user details and connection string it
            // sees belong to this request alone and are never reused through a field.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // Passes orgId from the route and the deserialised body; a missing body arrives as a
            // null request, which is left to the business call to reject or accept.
            return await safetyCommitteeMeetingBll.CreateSafetyCommitteeMeetingAsync(orgId, request);
        }

        /// <summary>
        /// Update SafetyCommitteeMeeting.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="safetyCommitteeMeetingId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/{safetyCommitteeMeetingId}")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> UpdateSafetyCommitteeMeetingAsync(int orgId, int safetyCommitteeMeetingId, [FromBody] UpdateSafetyCommitteeMeetingRequestDto request)
        {
            // PUT shares its route template with the GET and DELETE actions below, so the verb
            // alone chooses the action; its permission attribute declares Create = 2, the same
            // flag as the create action.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // The meeting id is taken from the route and passed alongside the body, so the body
            // does not have to name which meeting is changed.
            return await safetyCommitteeMeetingBll.UpdateSafetyCommitteeMeetingAsync(orgId, safetyCommitteeMeetingId, request);
        }

        /// <summary>
        /// Get SafetyCommitteeMeeting Details By Id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="safetyCommitteeMeetingId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/{safetyCommitteeMeetingId}")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> GetSafetyCommitteeMeetingDetailsById(int orgId, int safetyCommitteeMeetingId)
        {
            // Read = 2 is declared here, unlike the Create flag on the write actions, so read-only
            // access is enough for this GET.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // Returns the business layer's response for the given orgId and meeting id without any
            // further checks or shaping.
            return await safetyCommitteeMeetingBll.GetSafetyCommitteeMeetingDetailsByIdAsync(orgId, safetyCommitteeMeetingId);
        }

        /// <summary>
        /// Get List of All SafetyCommitteeMeeting Details.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/All")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> GetAllSafetyCommitteeMeeting(int orgId, [FromBody] SafetyCommitteeMeetingFilterParamDto filter)
        {
            // Listing uses POST on the literal All segment so that a filter object can be sent in
            // the body; the {safetyCommitteeMeetingId} template has no POST action, so the two
            // routes cannot collide.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // If the client posts no body, filter is null here and is forwarded unchanged to
            // GetAllSafetyCommitteeMeeting.
            return await safetyCommitteeMeetingBll.GetAllSafetyCommitteeMeeting(orgId, filter);
        }

        /// <summary>
        /// Delete SafetyCommitteeMeeting.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="safetyCommitteeMeetingId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/{safetyCommitteeMeetingId}")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> DeleteSafetyCommitteeMeetingAsync(int orgId, int safetyCommitteeMeetingId)
        {
            // The permission attribute on this DELETE declares Update = 2, so the access check
            // runs against the update flag.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // No body is read; only orgId and the meeting id from the route reach the delete call,
            // and its BaseResponse is returned unchanged.
            return await safetyCommitteeMeetingBll.DeleteSafetyCommitteeMeetingAsync(orgId, safetyCommitteeMeetingId);
        }

        /// <summary>
        /// Export SafetyCommitteeMeeting Details List.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/Export")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> ExportSafetyCommitteeMeetingAsync(int orgId, [FromBody] SafetyCommitteeMeetingFilterParamDto filter)
        {
            // Shares the filter DTO with the All listing, so any filter the list accepts can also
            // be sent here.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // The export's content and shape are built entirely by
            // ExportSafetyCommitteeMeetingAsync; this action only forwards orgId and filter.
            return await safetyCommitteeMeetingBll.ExportSafetyCommitteeMeetingAsync(orgId, filter);
        }

        /// <summary>
        /// Export To Pdf.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="safetyCommitteeMeetingId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/SafetyCommitteeMeeting/{safetyCommitteeMeetingId}/Export")]
        [MimetoAuthorise(ModuleName = "Safety Committee Meeting", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyCommitteeMeeting, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async System.Threading.Tasks.Task<BaseResponse> ExportSafetyCommitteeMeetingPDFAsync(int orgId, int safetyCommitteeMeetingId)
        {
            // A GET with the meeting id before the Export segment, so it is distinguished from the
            // POST list export by both verb and path.
            SafetyCommitteeMeetingBll safetyCommitteeMeetingBll = new SafetyCommitteeMeetingBll(this._connectionString, this.CurrentUserDetails);
            // Forwards orgId and the meeting id to the PDF export call and returns its response
            // unchanged.
            return await safetyCommitteeMeetingBll.ExportSafetyCommitteeMeetingPDFAsync(orgId, safetyCommitteeMeetingId);
        }
    }
}

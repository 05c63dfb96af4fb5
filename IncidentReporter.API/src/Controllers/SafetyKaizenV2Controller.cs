/*
 * Exposes one organisation's Safety Kaizen V2 records over HTTP: create, read by id, filtered
 * list, update, delete, filtered export, single-record export and a QR code file. Every action
 * builds a new SafetyKaizenV2Bll from the CONNECTION_STRING setting and CurrentUserDetails, awaits
 * one call on it and returns its BaseResponse unchanged, so nothing is kept between requests. The
 * attributes on each action run the token, module-permission and organisation checks, and orgId is
 * always read from the route.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// The class declares no fields, so each request works only through the BLL instance its action
    /// creates.
    /// </summary>
    public class SafetyKaizenV2Controller : BaseController
    {
        /// <summary>
        /// The write and export actions pass true as the second Authorise argument, while the by-id
        /// read and the list pass false.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Create = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateSafetyKaizenV2(int orgId,[FromBody] CreateSafetyKaizenV2RequestDto request)
        {
            // The route orgId, the value the access check read, goes to the BLL alongside the body
            // DTO.
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreateSafetyKaizenV2Async(orgId, request);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Read = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/{safetyKaizenV2Id}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSafetyKaizenV2(int orgId, int safetyKaizenV2Id)
        {
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetSafetyKaizenV2ByIdAsync(orgId, safetyKaizenV2Id);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Update = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/{safetyKaizenV2Id}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateSafetyKaizenV2(int orgId, int safetyKaizenV2Id, [FromBody] UpdateSafetyKaizenV2RequestDto request)
        {
            // The record id comes from the route and the body DTO is passed next to it; this
            // action does not read any id from the DTO.
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UpdateSafetyKaizenV2Async(orgId, safetyKaizenV2Id, request);
        }

        /// <summary>
        /// The list is a POST to the literal segment All so the filter DTO can travel in the body,
        /// and as a POST it does not clash with the GET by-id template.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Read = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllSafetyKaizenV2(int orgId, [FromBody] SafetyKaizenV2FilterParamDto filters)
        {
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetSafetyKaizenV2ListAsync(orgId, filters);
        }

        /// <summary>
        /// The MIMETO check here asks for update rights, not a separate delete right.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Update = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/{safetyKaizenV2Id}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteSafetyKaizenV2(int orgId, int safetyKaizenV2Id)
        {
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeleteSafetyKaizenV2Async(orgId, safetyKaizenV2Id);
        }

        /// <summary>
        /// Takes the same SafetyKaizenV2FilterParamDto as the list, so a filter built for the list
        /// can be sent here unchanged.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Read = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportSafetyKaizenV2(int orgId, [FromBody] SafetyKaizenV2FilterParamDto filters)
        {
             SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
             return await bll.ExportSafetyKaizenV2Async(orgId, filters);
        }

        /// <summary>
        /// The trailing /Export segment keeps this GET apart from the by-id GET, which ends at the
        /// id.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Read = 2)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/{safetyKaizenV2Id}/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportSafetyKaizenV2PDF(int orgId, int safetyKaizenV2Id)
        {
             SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
             return await bll.ExportSafetyKaizenV2PDFAsync(orgId, safetyKaizenV2Id);
        }
        /// <summary>
        /// This GET has the same shape as the by-id route, and Web API attribute routing ranks the
        /// literal QrcodeFile segment ahead of the {safetyKaizenV2Id} parameter, so the request
        /// comes here; only orgId reaches the BLL.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizenV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/SafetyKaizenV2/QrcodeFile")]
        public async Task<BaseResponse> GetSafetyKaizenV2QrPDF(int orgId)
        {
            SafetyKaizenV2Bll bll = new SafetyKaizenV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetSafetyKaizenV2QrCodePDFAsync(orgId);
        }
    }
}

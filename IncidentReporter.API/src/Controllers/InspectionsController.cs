/*
 * Exposes the inspection HTTP endpoints: inspections, their statuses and check types, inspection
 * types, comments, attachments, file uploads, exports and dashboard counts. Every action builds a
 * fresh InspectionsBLL from the configured connection string and the caller's CurrentUserDetails.
 * It then forwards route, query or body values and returns the BLL's BaseResponse unchanged.
 * Access control sits entirely in the attributes, which run before the body: token validation, a
 * privilege check on the Inspections module, and an organisation-access check that reads orgId
 * from the route. The controller keeps no state between calls, so the actions need no particular
 * call order.
 */
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// CurrentUserDetails is inherited from BaseController and handed to the BLL by every action,
    /// so results depend on who is calling. No route prefix is declared on this class, so each
    /// action spells out its full path. Some paths use the singular Organisation segment, and
    /// clients must match each path exactly as written.
    /// </summary>
    public class InspectionsController : BaseController
    {
        #region "Create Inspection"

        /// <summary>
        /// Only the body DTO reaches the BLL. The orgId route segment is read by the
        /// organisation-access attribute and is not bound to a method parameter, so this action
        /// passes no organisation id to the BLL. Creating needs the Create privilege on the
        /// Inspections module.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateInspection([FromBody] InspectionRequestDTO request)
        {
            // A new BLL is built per request from the connection string named CONNECTION_STRING
            // and the current user. The same construction repeats in every action, so a change to
            // the InspectionsBLL constructor must be made in each one.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.CreateInspection(request);
        }

        #endregion

        #region "Get All InspectionsType"

        /// <summary>
        /// Unlike most actions here, this one has no module privilege attribute. Only token
        /// validation and the organisation-access check stand before the status list.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/InspectionStatus")]
        public async Task<BaseResponse> GetAllInspectionStatus(int orgId)
        {
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspectionStatus(orgId);
        }

        #endregion

        #region "Get All CheckTypes"

        /// <summary>
        ///     GetAllCheckTypes
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("CheckTypes")]
        public async Task<BaseResponse> GetAllCheckTypes()
        {
            // There is no orgId in the route and no organisation-access attribute. Check types are
            // fetched without reference to any organisation, behind token validation alone.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllCheckTypes();
        }

        #endregion

        #region  "Get All Inspections"

        /// <summary>
        ///     GetAllInspection
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllInspection(int orgId, [FromUri] InspectionFilterDBO filter)
        {
            // This GET binds the filter from the query string. The POST GetInspectionList on the
            // same path calls this same BLL method with the filter read from the body, so both are
            // affected when InspectionFilterDBO changes shape.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspection(orgId, filter);
        }
        #endregion

        #region "Export Inspection"
        /// <summary>
        /// Exporting needs only the Read privilege, the same as listing. The column selection
        /// arrives in the JSON body as ExportColumnsFilter, so the verb is POST.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInspections(int orgId, [FromBody] ExportColumnsFilter exportFilter)
        {
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.ExportInspections(orgId, exportFilter);
        }
        #endregion

        #region  "Get Inspection Feed"

        /// <summary>
        ///     GetAllInspectionApp
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections/Feed")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllInspectionApp(int orgId, [FromUri] InspectionFilterDBO filter)
        {
            // Uses the same filter type and privileges as GetAllInspection, but calls the BLL's
            // app feed variant under the /Feed path.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspectionApp(orgId, filter);
        }

        #endregion

        #region  "Get Inspection By InspectionId"

        /// <summary>
        ///     GetInspectionByOrgIdInspectionId
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionByOrgIdInspectionId(int orgId, int inspectionId)
        {
            // This GET shares its path with the DELETE action DeleteInspection further down, and
            // the HTTP verb selects which action runs.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionByOrgIdInspectionId(orgId, inspectionId);
        }

        #endregion

        #region "Exports inspection PDF

        /// <summary>
        ///     Exports the inspection PDF.
        /// </summary>
        /// <param name="inspectionId">The inspection identifier.</param>
        /// <param name="orgId">The org identifier.</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInspectionPDF(int inspectionId, int orgId)
        {
            // Parameters are declared inspectionId first, then orgId, and forwarded in that order.
            // Route values bind by name, so their position in the URL does not matter, but the BLL
            // call must keep this argument order because both are plain ints.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.ExportInspectionPDF(inspectionId, orgId);
        }

        #endregion

        #region "Create Inspection Type"

        /// <summary>
        ///     Create Inspection Type
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Inspections", Type = VersionType.LibraryVersion)]

        [Route("Organisations/{orgId}/InspectionType")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateInspectionType(int orgId,
            [FromBody] CreateInspectionTypeDTO inspectionTypeDTO)
        {
            // The three inspection-type write endpoints (create, update, delete) carry the
            // VersioningMiddleware attribute for the Inspections module with LibraryVersion. The
            // inspection-type reads do not.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.CreateInspectionType(orgId, inspectionTypeDTO);
        }

        #endregion

        #region "Update Inspection Type"

        /// <summary>
        ///     Update Inspection Type
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Inspections", Type = VersionType.LibraryVersion)]

        [Route("Organisations/{orgId}/InspectionType/{inspectionTypeId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInspectionType(int orgId, int inspectionTypeId,
            [FromBody] UpdateInspectionTypeDTO inspectionTypeDTO)
        {
            // Updating an inspection type is gated by the Create privilege, the same gate as
            // creating one.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BLL takes the DTO first and the ids after, unlike the action's parameter order.
            // orgId and inspectionTypeId are both int, so swapping them would still compile.
            return await business.UpdateInspectionType(inspectionTypeDTO, orgId, inspectionTypeId);
        }

        #endregion

        #region "Get Inspection Type By InspectionType"

        /// <summary>
        ///     GetInsepctionType
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/InspectionType/{inspectionTypeId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInsepctionType(int orgId, int inspectionTypeId)
        {
            // The action keeps its own spelling, while the BLL method it calls is
            // GetInspectionTypeById. This GET shares its path with the PUT and DELETE
            // inspection-type actions, and the verb decides between them.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionTypeById(orgId, inspectionTypeId);
        }

        #endregion

        #region "Get All InspectionTypes"

        /// <summary>
        ///     GetAllInspectionTypes
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisation/{orgId}/InspectionType/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllInspectionTypes(int orgId,[FromUri] InspectionTypeFilter inspectionTypeFilter)
        {
            // Authorise gets a second argument of false here, as on the associated-document upload
            // and on GetInspectionTypeList. The path uses the singular Organisation segment.
            // GetInspectionTypeList, a POST on the same path, calls this same BLL method with the
            // filter taken from the body.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspectionTypes(orgId, inspectionTypeFilter);
        }

        #endregion

        #region "Get User Inspection Type "
        /// <summary>
        /// Gets the user inspection types.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="isForQrUser">Whether its qr user</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/User/{userId}/InspectionTypes")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserInspectionTypes(int orgId, int userId, [FromUri] bool isForQrUser = false)
        {
            // isForQrUser is read from the query string and is false when omitted. The route's
            // userId is passed through as given, and the organisation-access attribute is
            // configured with orgId only.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetUserInspectionTypes(orgId, userId, isForQrUser);
        }
        #endregion

        #region "Upload Inspection Type Associated Document"

        /// <summary>
        ///     UploadInspectionTypeDocument
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/InspectionType/{inspectionTypeId}/AssociatedDocument")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UploadInspectionTypeDocument(

            int inspectionTypeId)
        {
            // Only inspectionTypeId is passed. orgId serves the access attribute alone, and no
            // file is bound as a parameter. The call is synchronous, so the request thread is held
            // until the BLL returns.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return business.UploadAssociatedDocument(inspectionTypeId);
        }

        #endregion

        #region "Get Inspection Comments"

        /// <summary>
        ///     GetInspectionComments
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}/Comments")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionComments(int orgId, int inspectionId)
        {
            // Inspection comments and inspection-type comments share one BLL method. The second
            // argument here is an inspection id, and in the next action it is an inspection type
            // id. The enum value is what tells the two apart.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return
                await
                    business.GetInspectionComments(orgId, inspectionId,
                        InspectionCommentEntityType.Inspection);
        }

        #endregion

        #region "Get Inspection Type Comments"

        /// <summary>
        ///     GetInspectionTypeComments
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/InspectionType/{inspectionTypeId}/Comments")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionTypeComments(int orgId,
            int inspectionTypeId)
        {
            // This is the same BLL call as GetInspectionComments, with inspectionTypeId in the id
            // slot. Keep the enum matched to the kind of id passed, since both ids are plain ints.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionComments(orgId, inspectionTypeId, InspectionCommentEntityType.InspectionType);
        }

        #endregion

        #region "Upload InspectionComment MediaFile"

        /// <summary>
        ///     UploadInspectionCommentMedia
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}/Comment/{inspectionCommentId}/UploadInspectionCommentMedia")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadInspectionCommentMedia(int orgId,int inspectionid, int inspectionCommentId)
        {
            // The route segment is {inspectionId} while the parameter is inspectionid. Web API
            // matches route values to parameters regardless of case, so it still binds. No media
            // content is bound by this action; only the three ids go to the BLL.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.UploadInspectionCommentMedia(orgId,inspectionid, inspectionCommentId);
        }

        #endregion

        #region "Add Inspection Attachments"

        /// <summary>
        /// Adding attachments needs the Create privilege. Only orgId and inspectionId are
        /// forwarded, and this action binds no body parameter.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}/Attachments")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> InsertAssociatedAttachment(int orgId, int inspectionId)
        {
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.InsertAssociatedAttachment(orgId, inspectionId);
        }

        #endregion

        #region "Update Adhoc Inspection Details"

        /// <summary>
        ///     Updates an ad-hoc inspections standard details (Name,Date,Priority and Comments)
        /// </summary>
        /// <returns><see cref="BaseResponse" />with appropriate response code</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisation/{orgId}/Inspection/{inspectionId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInspectionDetails(int orgId, int inspectionId)
        {
            // This PUT uses the singular Organisation path, while the GET and DELETE on an
            // inspection use Organisations, so they are distinct routes. No body is bound here;
            // only the two ids reach the BLL.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.UpdateInspectionDetails(orgId, inspectionId);
        }

        #endregion

        #region "Get Inspection Associated Tasks"

        /// <summary>
        ///     GetInspectionAssociatedTasks
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisation/{orgId}/Inspection/{inspectionId}/AssociatedTasks")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionAssociatedTasks(int orgId, int inspectionId)
        {
            // Also under the singular Organisation segment. It needs the Read privilege and
            // returns the BLL's response for the inspection's associated tasks unchanged.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionAssociatedTasks(orgId, inspectionId);
        }

        #endregion

        #region "Update Inspection Checks"

        /// <summary>
        ///     UpdateInspectionChecks
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspection/{inspectionId}/Checks")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInspectionChecks([FromBody] UpdateInspectionChecksDTO updateChecks,int orgId, int inspectionId)
        {
            // Changing checks needs the Create privilege. The DTO is bound from the body and both
            // ids from the route, and the BLL receives them in the action's parameter order.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.UpdateInspectionChecks(updateChecks, orgId, inspectionId);
        }

        #endregion

        /// <summary>
        ///     UploadFilesForInspections
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/InspectionFileUpload")]
        [MimetoAuthorise(ModuleName = "Inspections", Create = (int)ModulePrivilegesEnum.All)]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UploadFiles(
            int orgId)
        {
            // Unlike the other upload actions, this one hands the current HttpRequest to the BLL
            // explicitly. The request is read from HttpContext.Current at call time, so this call
            // must run inside the ASP.NET request. The call is synchronous.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return business.UploadFiles(orgId, HttpContext.Current.Request);
        }

        #region "Delete InspectionType By InspectionTyeId"

        /// <summary>
        ///     DeleteInspectionType
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Update = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Inspections", Type = VersionType.LibraryVersion)]

        [Route("Organisations/{orgId}/InspectionType/{inspectionTypeId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteInspectionType(int orgId, int inspectionTypeId)
        {
            // Deleting an inspection type is gated by the Update privilege. It carries the same
            // versioning attribute as create and update.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.DeleteInspectionType(orgId, inspectionTypeId);
        }

        #endregion

        #region "Archive inspection"
        /// <summary>
        ///  Archive inspection
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Update = (int)ModulePrivilegesEnum.All)]

        [Route("Organisations/{orgId}/Inspection/{inspectionId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteInspection(int orgId, int inspectionId)
        {
            // The region calls this archiving, and the action forwards to the BLL's
            // DeleteInspection. It needs the Update privilege and shares its path with
            // GetInspectionByOrgIdInspectionId, with the HTTP verb choosing between them.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.DeleteInspection(orgId, inspectionId);
        }
        #endregion

        #region  "Get All Inspections by filter Json values"
        /// <summary>
        ///     GetInspectionList
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionList(int orgId, [FromBody] InspectionFilterDBO filter)
        {
            // This is the POST counterpart of GetAllInspection, on the same path and calling the
            // same BLL method. The difference is that the filter is read from the JSON body rather
            // than the query string.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspection(orgId, filter);
        }
        #endregion

        #region "Get All InspectionTypes by filter Json values"
        /// <summary>
        ///     GetInspectionTypeList
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisation/{orgId}/InspectionType/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionTypeList(int orgId, [FromBody] InspectionTypeFilter inspectionTypeFilter)
        {
            // This is the POST counterpart of GetAllInspectionTypes, on the same
            // singular-Organisation path. It reads the filter from the body and uses the same
            // Authorise setting with false.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspectionTypes(orgId, inspectionTypeFilter);
        }
        #endregion

        #region "Get All Inspections Counts By Site Id"
        /// <summary>
        /// Gets the inspection counts.
        /// </summary>
        /// <param name="filter">The filter.</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections/Site/{siteId}/Counts")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionCounts(int orgId, int siteId, [FromUri]DashboardCountFilters filter)
        {
            // siteId comes from the route and the remaining count filters from the query string.
            // All three values go to the BLL unchanged.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionCounts(orgId, siteId, filter);
        }

        #endregion

        #region "Get All Inspections Counts"
        /// <summary>
        /// Gets the multi site inspection counts
        /// </summary>
        /// <param name="orgId">The organisation identifier.</param>
        /// <param name="filter">The filter.</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections/Counts")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMultiSiteInspectionCounts(int orgId, [FromBody] MultiDashboardCountFilters filter)
        {
            // Multi-site counts use POST, so their filters come from the JSON body. Unlike
            // GetInspectionCounts, there is no siteId in the route.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetMultiSiteInspectionCounts(orgId, filter);
        }
        #endregion

        #region "GetInspectionTypeListByAssetCategroyId"

        /// <summary>
        ///     GetInspectionTypeDropDownByAssetTypeId
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionTypeDropDown")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionTypeDropDownByAssetTypeId(int orgId,
            [FromUri] InspectionTypeFilterParams filterParams )
        {
            // There is no module privilege attribute here, so only the token and organisation
            // checks apply. The filter parameters are bound from the query string.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionTypeDropDownByAssetTypeId(orgId, filterParams);
        }

        #endregion

        #region "Get Inspections By Top"
        /// <summary>
        ///     GetInspectionsByAssetId
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Inspections/Asset/{assetId}")]

        public async Task<BaseResponse> GetInspectionsByAssetId(int orgId, int assetId, [FromUri] InspectionByAssetIdFilterDto filter)
        {
            // assetId comes from the route and the rest of the filter from the query string. All
            // of them are forwarded to the BLL as received.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetInspectionsByAssetId(orgId, assetId, filter);
        }

        #endregion
        #region  "Get All InspectionsStatus Count"
        /// <summary>
        ///     GetAllInspectionStatusCount
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Inspections", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/InspectionStatus/Counts")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionStatusCount(int orgId, [FromBody] InspectionFilterDBO filter)
        {
            // Status counts take the same InspectionFilterDBO as the list endpoints, read from the
            // body. The action calls the BLL's asynchronous count method.
            var business = new InspectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await business.GetAllInspectionStatusCountAsync(orgId, filter);
        }
        #endregion
    }
}

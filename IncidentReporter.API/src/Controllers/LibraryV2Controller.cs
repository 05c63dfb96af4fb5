/*
 * Exposes Library V2 endpoints under Organisations/{orgId}/Libraryv2 for creating, updating,
 * reading, listing and deleting libraries, adding documents to a library, and upserting its
 * attachment checks. Each action resolves the connection string itself, creates a LibraryV2Bll
 * with the current user's details, and returns that BLL's BaseResponse as is. All actions pass
 * token validation, an organisation access check on the orgId route value, and a Library V2
 * permission level of 2. The level used is not always the obvious one: update needs Create, delete
 * needs Update, and adding documents and upserting attachment checks need only Read.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class LibraryV2Controller : BaseController
    {
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Create = 2)]
        [Route("Organisations/{orgId}/Libraryv2")]
        public async Task<BaseResponse> CreateLibrary([FromBody] CreateLibraryDto createLibraryDto, int orgId)
        {
            // Unlike the other controllers, there is no connection string field; every action
            // calls AppConfig.Conn on its own.
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The DTO is declared before orgId, but Web API binds by name and source, so the
            // parameter order does not affect binding.
            return await _bllLibraryV2.CreateLibraryAsync(createLibraryDto, orgId);
        }

        /// <summary>
        /// Needs the Create level, not Update, so a user with only Update rights cannot change a
        /// library here.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Create = 2)]
        [Route("Organisations/{orgId}/Libraryv2/{libraryId}")]
        public async Task<BaseResponse> UpdateLibrary([FromBody] UpdateLibraryDto updateLibraryDto, int orgId, int libraryId)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.UpdateLibraryAsync(updateLibraryDto, orgId, libraryId);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Read = 2)]
        [Route("Organisations/{orgId}/Libraryv2/{libraryId}")]
        public async Task<BaseResponse> GetLibraryById(int orgId, int libraryId)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.GetLibraryByIdAsync(orgId, libraryId);
        }

        /// <summary>
        /// POST so that GetAllLibrariesRequestDto can be sent in the body. All does not clash with
        /// {libraryId}, because no POST route uses that segment.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Read = 2)]
        [Route("Organisations/{orgId}/Libraryv2/All")]
        public async Task<BaseResponse> GetAllLibraries(int orgId, [FromBody] GetAllLibrariesRequestDto request)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.GetAllLibrariesAsync(orgId, request);
        }

        /// <summary>
        /// Delete is gated on the Update level, the same level that allows nothing else in this
        /// controller.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Update = 2)]
        [Route("Organisations/{orgId}/Libraryv2/{libraryId}")]
        public async Task<BaseResponse> DeleteLibrary(int orgId, int libraryId)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.DeleteLibraryAsync(orgId, libraryId);
        }

        /// <summary>
        /// No body parameter is bound here. Only the two route ids and the query string flag reach
        /// AddLibraryDocumentsAsync, and the flag is false when it is left out of the URL. Although
        /// this is a POST that adds data, it needs only the Read level.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Read = 2)]
        [Route("Organisations/{orgId}/Libraryv2/{libraryId}/Documents")]
        public async Task<BaseResponse> AddLibraryDocuments(int orgId, int libraryId, [FromUri] bool addDocumentWithoutAttachment = false)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.AddLibraryDocumentsAsync(orgId, libraryId, addDocumentWithoutAttachment);
        }

        /// <summary>
        /// A PUT to a distinct AttachmentChecks sub-route, needing only Read. The DTO from the body
        /// replaces or inserts the checks for the library given by the route ids.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library V2", Read = 2)]
        [Route("Organisations/{orgId}/Libraryv2/{libraryId}/AttachmentChecks")]
        public async Task<BaseResponse> UpsertLibraryAttachments(int orgId, int libraryId, [FromBody] LibraryV2AttachmentChecksDTO libraryV2AttachmentChecks)
        {
            var _bllLibraryV2 = new LibraryV2Bll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await _bllLibraryV2.UpsertLibraryAttachmentChecksAsync(orgId, libraryId, libraryV2AttachmentChecks);
        }
    }
}

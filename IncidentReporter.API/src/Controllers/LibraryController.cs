/*
 * Exposes an organisation's library over Web API: categories, the documents filed under them,
 * their comment history with attachments, and export. Every action is a thin pass-through. It
 * builds a fresh LibraryBLL from the configured connection string and the caller's details, awaits
 * one BLL call and returns that BaseResponse unchanged, so validation and data access sit in the
 * BLL. Attributes run before each body: token validation, a privilege check on the Library module,
 * and an organisation-access check tied to the orgId route value. The controller keeps no state
 * between requests, so actions can be called in any order.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Web.Http;
using AutoMapper;
using System.Web;
using IncidentReporter.DAL;
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    public class LibraryController : BaseController
    {

        /// <summary>
        /// Creation is gated on the Library module's Create privilege. The category arrives as JSON
        /// in the body and orgId comes from the route.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Library/Category")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateLibraryCategory([FromBody] LibraryCategoryDTO libraryCategory, int orgId)
        {
            // A new BLL is made on every call, so nothing is shared between requests, and the
            // connection string is looked up by name each time.
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);            
            return await bll.CreateLibraryCategory(libraryCategory,orgId);
        }

        /// <summary>
        /// This is a POST rather than a GET so the filter object can travel in the body. Web API
        /// binds a complex parameter that has no attribute from the body by default, while orgId
        /// still comes from the route.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Categories")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLibraryCategories(LibraryCategoryFilterParams filterParams, int orgId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllLibraryCategoriesAsync(filterParams, orgId);
        }

        /// <summary>
        /// This shares its route template with the detail GET and the category DELETE, so the HTTP
        /// verb alone picks the action. Editing needs the Create privilege, not a separate update
        /// right.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateLibraryCategory(int orgId, int categoryId, [FromBody] LibraryCategoryDTO categoryDTO)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The argument order here is DTO, categoryId, orgId. Both ids are int, so swapping
            // them would still compile and act on the wrong category.
            return await bll.UpdateLibraryCategoryAsync(categoryDTO, categoryId, orgId);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLibraryCategoryDetails(int orgId, int categoryId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetLibraryCategoryByIdAsync(categoryId, orgId);
        }
        #region LIBRARY DOCUMENTS
        /// <summary>
        /// Despite the LibraryDocument path, the route value is a category id and the result is the
        /// documents filed under that category. Most document and history actions pass true as
        /// Authorise's second argument, where the category actions pass false.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LibraryDocument/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLibraryDocument(int categoryId, int orgId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetDocumentsForCategory(categoryId, orgId);
        }

        /// <summary>
        /// No body or file parameter is bound here; only orgId is handed to the BLL.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LibraryDocument")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateLibraryDocumentAsync(int orgId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreateLibraryDocumentAsync(orgId);
        }

        /// <summary>
        /// Takes documentId from a lower-case document segment. That path sits outside both the
        /// LibraryDocument and Library/Document prefixes used by the other document actions.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/document/{documentId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDocumentById(int documentId, int orgId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetLibraryDocumentDetailsAsync(documentId, orgId);
        }

        /// <summary>
        /// Listing is a POST so the filter can travel in the body, yet only the Read privilege is
        /// required.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Documents/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllLibraryDocuments(LibraryDocumentFilterParam filterParams, int orgId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllDocuments(filterParams, orgId);
        }

        /// <summary>
        /// No body is bound, so no changed fields arrive through parameters. The BLL takes orgId
        /// before documentId here, the reverse of GetLibraryDocumentDetailsAsync, and both are int,
        /// so a swap compiles silently.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LibraryDocument/{documentId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateLibraryDocumentById(int orgId, int documentId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UpdateLibraryDocumentByIdAsync(orgId, documentId);
        }

        /// <summary>
        /// Deletion is gated on the Library module's Update privilege, as is the category delete
        /// below.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Update = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Document/{documentId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteLibraryDocument(int orgId, int documentId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeleteLibraryDocument(orgId, documentId);
        }

        /// <summary>
        /// This uses the same template as the category GET and PUT; only the DELETE verb routes
        /// here.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Update = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteLibraryCategory(int orgId, int categoryId)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeleteLibraryCategory(orgId, categoryId);
        }
        #endregion LIBRARY DOCUMENTS

        #region LIBRARY HISTORY
        /// <summary>
        /// FromUri makes the filter bind from the query string. Both history actions call the same
        /// BLL method and differ only in the LibraryCommentEntityType they pass, so the id argument
        /// means a category here and a document below.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Category/{categoryId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLibraryCategoryHistory(int orgId, int categoryId, [FromUri] LibraryHistoryFilterDTO filter)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetLibraryHistory(orgId, categoryId, filter, LibraryCommentEntityType.LibraryCategory);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Document/{documentId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLibraryDocumentHistory(int orgId, int documentId, [FromUri]LibraryHistoryFilterDTO filter)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // LibraryDocument selects document history; the rest of the call matches the category
            // version above.
            return await bll.GetLibraryHistory(orgId, documentId, filter, LibraryCommentEntityType.LibraryDocument);
        }

        /// <summary>
        /// This binds the whole body to one string. With the JSON formatter, the client must send a
        /// quoted JSON string rather than bare text, or the value binds as null.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Library/Document/{documentId}/Comment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> AddLibraryCommentAsync(int orgId, int documentId, [FromBody] string comment)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.AddLibraryCommentAsync(orgId, documentId, comment);
        }


        #endregion
        #region LIBRARY EXPORT
        /// <summary>
        /// Export needs only the Read privilege, and its filters come from the JSON body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Library", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/library/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportLibrary(int orgId, [FromBody]LibraryExportFilter filters)
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.ExportLibraryRequests(orgId, filters);
        }
        #endregion
        #region HISTORY upload
        /// <summary>
        /// A client needs a commentId before calling this, so the comment is added first through
        /// the Comment action above. Only the three route ids reach the BLL; no body is bound.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/LibraryDocument/{libraryDocumentId}/Comment/{commentId}/Upload")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Library, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Library", Create = (int)ModulePrivilegesEnum.All)]
        public async Task<BaseResponse> UploadLibraryHistoryAttachments(int orgId, int libraryDocumentId, int commentId )
        {
            var bll = new LibraryBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UploadLibraryHistoryAttachments(orgId, libraryDocumentId, commentId);

        }
        #endregion
    }
}

/*
 * Exposes HTTP endpoints for an organisation's contractor companies, covering lookup, search,
 * listing, export, creation, updates, status changes, site links, attachment upload, and the
 * users, permits and tickets tied to a company. Each request passes through attribute filters
 * first: token validation, a Companies module permission on most actions, and a check that the
 * caller may access the orgId route value. Each action then builds a fresh ContractorBLL from the
 * configured connection string and the current user's details and returns that BLL's BaseResponse
 * unchanged. No state is shared between actions.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using IncidentReporter.API.Filters;
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Every action passes CurrentUserDetails to the BLL with the connection string, so the
    /// business layer works on behalf of the calling user.
    /// </summary>
    public class ContractorsController : BaseController
    {
        #region Contractor

        /// <summary>
        /// Gets a contractor by its identifier
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetContractorById(int orgId, int contractorId)
        {
            // A new BLL per request means nothing carries over between calls; the connection
            // string is looked up by the key CONNECTION_STRING each time.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // The BLL takes contractorId before orgId, the reverse of this action's parameters;
            // both are int, so a swapped order would still compile and silently query the wrong
            // records.
            return await contractorBLL.GetContractorById(contractorId, orgId);
        }


        /// <summary>
        /// Updates the company status.
        /// </summary>
        /// <param name="status">if set to <c>true</c> [status].</param>
        /// <param name="orgId">The organisation identifier.</param>
        /// <param name="contractorId">The contractor identifier.</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Create = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/UpdateCompanyStatus")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateCompanyStatus(bool status, int orgId, int contractorId)
        {
            // This runs after the same filters as the read actions, but the permission attribute
            // asks for Create rather than Read.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // status is a simple type absent from the route, so Web API binds it from the query
            // string, e.g. PUT Organisations/3/Contractors/7/UpdateCompanyStatus?status=false
            // passes false, 7, 3.
            return await contractorBLL.UpdateCompanyStatus(status, contractorId, orgId);
        }



        /// <summary>
        /// Create supply chain company
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Create = 2)]
        [VersioningMiddleware(ModuleName = "Companies", Type = IncidentReporter.DAL.Models.VersionType.organisation_config)]
        [Route("Organisations/{orgId}/Contractors")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateCompanyAsync(int orgId)
        {
            // Besides the usual filters, VersioningMiddleware is applied here and on
            // UpdateCompanyAsync, tagged with the organisation_config version type.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // The action binds no request body; only orgId reaches the BLL as an argument.
            return await contractorBLL.CreateCompanyAsync(orgId);
        }

        /// <summary>
        /// Retrieve companies based on search term
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/Search")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> SearchCompanies(int orgId, [FromUri]string searchTerm, [FromUri] int? siteId = null)
        {
            // Web API attribute routing ranks the literal Search segment ahead of the
            // {contractorId} parameter, so this path does not fall into GetContractorById.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // siteId is null when the query omits it, e.g. ?searchTerm=abc passes null while
            // ?searchTerm=abc&siteId=5 passes 5; a missing searchTerm arrives as null.
            return await contractorBLL.SearchCompanies(orgId, searchTerm, siteId);
        }

        /// <summary>
        /// Connects a company to an internal site or supply chain site
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Create = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/Sites")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> LinkCompanyToSite(int orgId, int contractorId, [FromBody] LinkCompanyToSiteRequestDto request)
        {

            // The DTO is bound from the body and forwarded without checks here; with an empty body
            // Web API binds it as null.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Argument order is orgId, contractorId, request, matching this action's own
            // signature.
            return await contractorBLL.LinkCompanyToSite(orgId, contractorId, request);
        }

        /// <summary>
        /// Updates a company
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Create = 2)]
        [VersioningMiddleware(ModuleName = "Companies", Type = IncidentReporter.DAL.Models.VersionType.organisation_config)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateCompanyAsync(int contractorId, int orgId)
        {
            // Same route as GetContractorById, told apart by the PUT verb.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Here the BLL order contractorId, orgId matches the action's parameter order.
            return await contractorBLL.UpdateCompanyAsync(contractorId, orgId);
        }


        /// <summary>
        /// Gets all the contractors.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="contractorsFilterParams">The contractors filter parameters.</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllContractors(int orgId, [FromUri]ContractorsFilterParam contractorsFilterParams)
        {
            // This GET carries the same MimetoAuthorise attribute as the POST on the same route, so
            // the token, module-permission and organisation-access checks run before the listing.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Shares this BLL call with GetContractorsList, which binds the same filter type from
            // the request body rather than the query string.
            return await contractorBLL.GetAllContractors(orgId, contractorsFilterParams);
        }

        /// <summary>
        /// Export - Contractors List
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="exportFilter">Parameters to filter contractors data</param>
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [HttpPost]
        [Route("Organisations/{orgId}/Contractors/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportContractors(int orgId, [FromBody]ExportContractorsFilter exportFilter)
        {
            // The export filter is bound from the POST body, so filter values do not need to fit
            // in a URL.
            var contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // What the export contains and its format are decided by the BLL; the action only
            // forwards orgId and the filter.
            return await contractorBLL.ExportContractors(orgId,exportFilter);
        }
        #endregion

        #region ContractorGroup

        /// <summary>
        /// Gets all users by company.
        /// </summary>
        /// <param name="contractorId">The contractor identifier.</param>
        /// <param name="orgId">The org identifier.</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/Users")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUsersByCompany(int contractorId, int orgId)
        {
            // The Users segment follows {contractorId}, so this route does not clash with the
            // single-contractor GET.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // contractorId is passed first, then orgId, the order the action declares.
            return await contractorBLL.GetUsersByCompany(contractorId, orgId);
        }

        /// <summary>
        /// Get PTws By Company
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/Ptw")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPtwByCompany(int contractorId, int orgId)
        {
            // The permission check here is the same Companies Read level used by the other company
            // listings.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // The action name GetPtwByCompany and the BLL method GetPtwsByCompany differ; callers
            // reach it through the Ptw route only.
            return await contractorBLL.GetPtwsByCompany(contractorId, orgId);
        }

        /// <summary>
        /// Get tickets by company
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/Tickets")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetTicketsByCompany(int contractorId, int orgId)
        {
            // Like the users and Ptw endpoints, this reads only by ids and takes no filter.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Arguments follow the same contractorId, orgId order as the sibling company-detail
            // actions.
            return await contractorBLL.GetTicketsByCompany(contractorId, orgId);
        }

        #endregion

        #region Contractor Attachment

        /// <summary>
        /// Post Contractor Attachments
        /// </summary>
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Companies", Create = 2)]
        [HttpPost]
        [Route("Organisations/{orgId}/Contractors/{contractorId}/UploadAssociatedAttachments")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadContractorAssociatedAttachments(int orgId, int contractorId)
        {
            // Unlike the other actions, Authorise is given false as its second argument here.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // No body is bound by the action; named arguments keep the two int ids from being
            // swapped against the BLL signature.
            return await contractorBLL.UploadContractorAssociatedAttachmentsAsync(orgId: orgId, contractorId: contractorId);
        }

        #endregion

        #region Contractor Lists


        /// <summary>
        /// Gets all contractors.
        /// </summary>
        /// <param name="orgId">Org identifier</param>
        /// <param name="contractorsFilterParams">Filters to apply</param>
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Companies", Read = 2)]
        [HttpPost]
        [Route("Organisations/{orgId}/Contractors/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetContractorsList(int orgId, [FromBody]ContractorsFilterParam contractorsFilterParams)
        {
            // Same route as GetAllContractors, told apart by verb: this POST reads the filter from
            // the body.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Both list endpoints end in the same BLL method, so a change there affects GET and
            // POST callers alike.
            return await contractorBLL.GetAllContractors(orgId, contractorsFilterParams);
        }

        /// <summary>
        /// Get associated companies for selected user
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/AssociatedCompanies")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Companies, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserAssociatedCompanies(int orgId, int userId)
        {
            // This action has no MimetoAuthorise attribute. Access rests on the token and on
            // membership of orgId, and userId is handed to the BLL unchecked.
            ContractorBLL contractorBLL = new ContractorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // The route sits under Users rather than Contractors, yet the orgId access check still
            // names the Companies module.
            return await contractorBLL.GetUserAssociatedCompanies(orgId, userId);
        }

        #endregion

    }
}
